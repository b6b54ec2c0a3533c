/*
 * Runs a world's wild ground: a pond and puddles, flora, buried caches, loose wild objects, and
 * the small acts residents perform among them. All randomness comes from hashes of the world seed,
 * genome seeds and round counters, never from a live generator. Step is the entry point. Every
 * tick it updates each resident's wetness, mud, snow, pollen, wear marks and trampling. Every
 * ninth tick it runs an eco round that moves water, grows and kills flora, sprouts or rots caches,
 * rots wild objects and fades wear, in a fixed order. A resident's errand runs from Approach, Rest
 * or PlayRide choosing a goal, through TryBury or TryKeepsake picking a thing up and StepCarry and
 * Arrive moving it, to Act and Finish completing a timed act; shared state lives in WildsState,
 * per-resident state in WildsLife, linked by cache ids and object ids.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The wild ground of a world: a pond and puddles that follow the weather, flora that grow,
    /// fruit and seed, buried caches, found things and keepsakes, and the small acts buddies do in it.
    /// Everything is derived from the world seed and the round, so replicas agree.
    /// </summary>
    public static class Wilds
    {
        /// <summary>
        /// Source tags for footprint discs. The pond uses POND_SRC and flora i uses FLORA_SRC - i
        /// (so -2000, -2001 and so on), which FootWhat turns back into a name.
        /// </summary>
        public const int POND_SRC = -1000;
        public const int FLORA_SRC = -2000;

        /// <summary>Flora count, 0 when the vivarium is unwilded. Every accessor reads this way.</summary>
        public static int FloraCount(ValeShared v) { return v == null || v.Wilds == null ? 0 : v.Wilds.Flora.Count; }
        /// <summary>Flora <paramref name="i"/> as drawn. False once i runs past FloraCount.</summary>
        public static bool FloraAt(ValeShared v, int i, out FloraView f)
        {
            // Start from a default view so every field reads zero when false is returned.
            f = default(FloraView);
            var w = v == null ? null : v.Wilds;
            if (w == null || i < 0 || i >= w.Flora.Count) return false;
            var fl = w.Flora[i];
            f.Id = fl.Id; f.Fam = fl.Fam; f.Stage = fl.Stage;
            // Var takes two bits of a hash keyed on the flora id, giving 0..3. A plant's variant
            // therefore stays fixed for its whole life and agrees on every replica without being
            // stored.
            f.Var = (int)H(v, (uint)fl.Id, 3u) & 3;
            // Stored Grow runs up to 1000, Hp and Pollen up to 255. Dividing by those bounds gives
            // draw ratios in 0..1 when the stored values are in range.
            f.Grow01 = fl.Grow / 1000f; f.Hp01 = fl.Hp / 255f; f.Pollen01 = fl.Pollen / 255f;
            f.X = fl.X; f.Y = fl.Y;
            // Stage 5 is the dormant stage that FloraRound enters on old age or a long drought.
            f.Dormant = fl.Stage == 5;
            return true;
        }
        /// <summary>The pond, or false when the vivarium has none (or is not wilded).</summary>
        public static bool PondOf(ValeShared v, out PondView p)
        {
            // Default view first, so a false return leaves every field at zero.
            p = default(PondView);
            var w = v == null ? null : v.Wilds;
            if (w == null || w.Pond == null) return false;
            var pd = w.Pond;
            p.X = pd.X; p.Y = pd.Y; p.Rx = pd.Rx; p.Ry = pd.Ry;
            p.Level01 = pd.Level / 1000f;
            p.Water01 = (float)WaterFrac(pd);
            // Uses the higher of the live level and the ShoreLevel mark. PondRound lowers that
            // mark by at most 2 a round, so the drawn shore lags a shrinking pond. For example,
            // level 500 with a mark of 620 draws the shore at 0.45 + 0.55 * 0.62, about 0.791.
            int very = w.ShoreLevel < pd.Level ? pd.Level : w.ShoreLevel;
            p.Shore01 = (float)(0.45 + 0.55 * very / 1000.0);
            // DeepR is the unwalkable centre in units, also used as a footprint disc by FootDiscs.
            p.DeepR = DeepR(v, pd);
            return true;
        }
        /// <summary>Puddle count, 0 when unwilded.</summary>
        public static int PuddleCount(ValeShared v) { return v == null || v.Wilds == null ? 0 : v.Wilds.Puddles.Count; }
        /// <summary>Puddle <paramref name="i"/> as drawn, water/255.</summary>
        public static bool PuddleAt(ValeShared v, int i, out double x, out double y, out float water01)
        {
            // Zeroed outputs for the false case.
            x = 0d; y = 0d; water01 = 0f;
            var w = v == null ? null : v.Wilds;
            if (w == null || i < 0 || i >= w.Puddles.Count) return false;
            // Water is stored 0..255, so dividing by 255 gives the fill used for drawing.
            x = w.Puddles[i].X; y = w.Puddles[i].Y; water01 = w.Puddles[i].Water / 255f;
            return true;
        }
        /// <summary>Critters of species <paramref name="s"/>; 0 when unwilded.</summary>
        public static int Pop(ValeShared v, int s)
        {
            var w = v == null ? null : v.Wilds;
            // Nine species slots exist; any s outside 0..8 reads as zero critters rather than
            // throwing.
            return w == null || s < 0 || s >= 9 ? 0 : w.Pop[s];
        }
        /// <summary>The 16x16 soil grid, read-only by contract (caller does not write).</summary>
        public static byte[] SoilRO(ValeShared v) { return v == null || v.Wilds == null ? null : v.Wilds.Soil; }
        /// <summary>The 32x32 wear grid, read-only.</summary>
        public static byte[] WearRO(ValeShared v) { return v == null || v.Wilds == null ? null : v.Wilds.Wear; }
        /// <summary>The turned-ground marks, read-only.</summary>
        public static byte[] TurnedRO(ValeShared v) { return v == null || v.Wilds == null ? null : v.Wilds.Turned; }
        /// <summary>Mark stamp — bumps on every mark change so a reader can repaint.</summary>
        public static int MarksStamp(ValeShared v) { return v == null || v.Wilds == null ? 0 : v.Wilds.MarksStamp; }
        /// <summary>Cache count, 0 when unwilded.</summary>
        public static int CacheCount(ValeShared v) { return v == null || v.Wilds == null ? 0 : v.Wilds.Caches.Count; }
        /// <summary>Cache <paramref name="i"/>: where it is, what it holds, and whether it is a larder or a planting.</summary>
        public static bool CacheAt(ValeShared v, int i, out double x, out double y, out int kind, out bool larder, out bool planted)
        {
            // Kind -1 marks "no cache" when false is returned.
            x = 0d; y = 0d; kind = -1; larder = false; planted = false;
            var w = v == null ? null : v.Wilds;
            if (w == null || i < 0 || i >= w.Caches.Count) return false;
            var c = w.Caches[i];
            x = c.X; y = c.Y; kind = c.Kind; larder = c.Larder; planted = c.Planted;
            return true;
        }
        /// <summary>
        /// Residents index of the buddy a keepsake was offered by, or -1, matched on the giver's GenomeSeed.
        /// </summary>
        public static int OfferedBy(ValeShared v, int idx)
        {
            // First find the wild entry for the object; only objects still tracked in Wild can
            // have a giver.
            int wi = WildEntry(v, idx);
            if (wi < 0) return -1;
            var wt = v.Wilds.Wild[wi];
            if (!wt.Offered || wt.Giver == null) return -1;
            // Matches the stored genome seed against residents in list order, so the first
            // resident with that seed wins.
            for (int i = 0; i < v.Residents.Count; i++)
                if (v.Residents[i] != null && v.Residents[i].GenomeSeed == wt.Giver) return i;
            return -1;
        }
        /// <summary>True while the per-step guard has disabled the world this session.</summary>
        public static bool Faulted(ValeShared v) { return v != null && v.Wilds != null && v.Wilds.Disabled; }

        /// <summary>
        /// Linear scan by object id. Ids of zero or below are treated as "no object" and never
        /// match.
        /// </summary>
        internal static int ObjIndex(ValeShared v, int objId)
        {
            if (objId <= 0) return -1;
            for (int i = 0; i < v.Objects.Count; i++)
            {
                var o = v.Objects[i];
                if (o != null && o.Id == objId) return i;
            }
            return -1;
        }
        /// <summary>Wilds entry pointing at object <paramref name="idx"/>, or -1. Same id AND kind: an id can be reused.</summary>
        internal static int WildEntry(ValeShared v, int idx)
        {
            // An entry matches only when both the object id and the kind agree, so a reused id on
            // an object of another kind is not mistaken for the old wild thing.
            var w = v.Wilds;
            if (w == null || idx < 0 || idx >= v.Objects.Count) return -1;
            var o = v.Objects[idx];
            if (o == null) return -1;
            for (int i = 0; i < w.Wild.Count; i++)
                if (w.Wild[i].ObjId == o.Id && w.Wild[i].Kind == o.Kind) return i;
            return -1;
        }
        /// <summary>True when object <paramref name="idx"/> is a wild, bounded thing.</summary>
        public static bool IsWild(ValeShared v, int idx) { return WildEntry(v, idx) >= 0; }
        /// <summary>
        /// Whether the held object is a wild thing of kind 2, 10, 5 or 8 the ground can take as a plant,
        /// with room for one more plant.
        /// </summary>
        public static bool CanPlant(ValeShared v, int idx)
        {
            var w = v == null ? null : v.Wilds;
            // Only the object currently held by the hand (v.Held) can be planted, and never while
            // the wilds are disabled.
            if (w == null || w.Disabled || idx < 0 || idx >= v.Objects.Count || idx != v.Held) return false;
            var o = v.Objects[idx];
            if (o == null || !o.Present || o.Carried) return false;
            // These are the four seed-bearing kinds; kind 2 sprouts as family 0 or 3 and the
            // others through SproutsTo.
            if (o.Kind != 2 && o.Kind != 10 && o.Kind != 5 && o.Kind != 8) return false;
            // The flora cap is checked here as well as later, when SeedRound sprouts the cache.
            if (w.Flora.Count >= WildsTune.MaxFlora(v)) return false;
            return WildEntry(v, idx) >= 0;
        }

        /// <summary>
        /// Linear scan by cache id; returns null when the cache has already been removed.
        /// </summary>
        internal static CacheSpot CacheById(WildsState w, int id)
        {
            for (int i = 0; i < w.Caches.Count; i++) if (w.Caches[i].Id == id) return w.Caches[i];
            return null;
        }
        private static int CacheIndex(WildsState w, int id)
        {
            for (int i = 0; i < w.Caches.Count; i++) if (w.Caches[i].Id == id) return i;
            return -1;
        }
        /// <summary>
        /// Some living buddy still remembers this cache: its burier for a larder, or anyone whose CacheIds names it.
        /// Dead buddies are skipped.
        /// </summary>
        internal static bool Remembered(ValeShared v, WildsState w, CacheSpot c)
        {
            // Planted caches are never counted as remembered, so SeedRound can sprout them once
            // they ripen without waiting for memories to fade.
            if (c.Planted) return false;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var rr = v.Residents[i];
                if (rr == null || !rr.Alive) continue;
                // A larder is recognised through its burier's genome seed, even if the id is not
                // in that resident's CacheIds.
                if (c.Larder && c.By == rr.GenomeSeed) return true;
                var lf = rr.Wilds;
                if (lf != null && lf.CacheIds.Contains(c.Id)) return true;
            }
            return false;
        }
        /// <summary>
        /// Append a cache. Returns its id, or -1 at the bound. <paramref name="by"/> is "" for the
        /// world's own dropped things.
        /// </summary>
        internal static int AddCache(ValeShared v, WildsState w, int kind, double x, double y, string by,
            bool larder, bool planted)
        {
            int cap = WildsTune.MaxCaches(v);
            // Caches with no owner (empty by) are refused 10 slots before the cap, which keeps the
            // last 10 for residents and the curator. With a cap of 120, wind seeds and burrs stop
            // at 110 while buried caches can still reach 120.
            if (w.Caches.Count >= cap || (string.IsNullOrEmpty(by) && w.Caches.Count >= cap - 10))
            {
                if (v.Vivarium) v.Trace("the ground's caches are at their bound ("
                    + w.Caches.Count + " of " + cap + "): a cache was not made");
                return -1;
            }
            // Kinds 6 and 4 are never cached; MakeWild refuses the same two kinds.
            if (kind == 6 || kind == 4) return -1;
            // The spot is clamped inside the walls, then snapped to open ground.
            x = World2D.ClampWall(x); y = World2D.ClampWall(y);
            World2D.SnapOpen(v.Grid, ref x, ref y);
            // Ids come from w.NextId, the same counter flora use, so a cache id and a flora id
            // never coincide within one WildsState.
            var c = new CacheSpot { Id = w.NextId++, Kind = kind, X = x, Y = y,
                By = by ?? "", Tick = v.Tick, Larder = larder, Planted = planted };
            w.Caches.Add(c);
            return c.Id;
        }
        internal static void RemoveCache(ValeShared v, WildsState w, int listIdx)
        {
            // The id is read before removal so that every resident's memory can be purged of it;
            // otherwise a resident could try to dig up a cache that no longer exists.
            int id = w.Caches[listIdx].Id;
            w.Caches.RemoveAt(listIdx);
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var lf = v.Residents[i] == null ? null : v.Residents[i].Wilds;
                if (lf != null) lf.CacheIds.Remove(id);
            }
        }
        /// <summary>
        /// Memory is a bounded FIFO. A duplicate is ignored. When full, the oldest ids are dropped
        /// from the front and counted in Forgot. With a cap of 3 and memory [a, b, c], remembering
        /// d leaves [b, c, d] and adds 1 to Forgot.
        /// </summary>
        private static void Remember(Sim r, WildsLife L, int id)
        {
            if (L.CacheIds.Contains(id)) return;
            int cap = Nature.Of(r).MemCap;
            while (L.CacheIds.Count >= cap) { L.CacheIds.RemoveAt(0); L.Forgot += 1; }
            L.CacheIds.Add(id);
        }

        /// <summary>The kinds the ground takes back when buried.</summary>
        public static bool Buriable(int kind)
        {
            // Kinds 2, 10, 5 and 8 are the seed kinds and 0 is the extra one; anything else is
            // refused by BuryableAt and NearestBuryable.
            return kind == 2 || kind == 10 || kind == 5 || kind == 8 || kind == 0;
        }

        /// <summary>
        /// Ask a buddy to carry the thing at <paramref name="idx"/> (or the nearest buryable one) off to
        /// bury it. Sets the buddy's own carry and bury spot; <see cref="FinishBury"/> completes it.
        /// False if the buddy cannot.
        /// </summary>
        public static bool TryBury(Sim sim, int idx)
        {
            // Unpacks world, shared state and wilds. Any missing link, or wilds disabled after a
            // fault, means no bury.
            var w = sim.World;
            var v = w == null ? null : w.Shared;
            var wl0 = v == null ? null : v.Wilds;
            if (wl0 == null || wl0.Disabled) return false;
            // The resident must be past the first life stage, up (alive, awake, not carried, not
            // faulted), not already carrying, and not in a play bout.
            if (sim.LifeStageIdx < 1 || !Up(v, sim) || sim.Soc.CarryIdx >= 0 || World2DPlay.InBout(sim)) return false;
            // Chemicals 16 and 19 above these levels block burying.
            if (sim.Chem[16] >= 125d || sim.Chem[19] >= 110d) return false;
            var L = LifeOf(sim);
            // BuryCool is pushed forward by FinishBury (360 rounds) and by StepCarry when a bury
            // trip stalls.
            if (v.Round < L.BuryCool) return false;
            double u = 4.454545454545454;
            // A given index that is not buryable within reach is replaced by the nearest buryable
            // thing, so callers may pass -1 to mean "anything nearby".
            if (idx < 0 || idx >= v.Objects.Count || !BuryableAt(v, idx, w, u))
                idx = NearestBuryable(v, w, u);
            if (idx < 0) return false;
            var o = v.Objects[idx];
            Nature nat = Nature.Of(sim);
            double tx, ty;
            // The spot follows the same rule FinishBury uses to choose gardened or larder. A
            // resident with Garden at 120 or more plants seeds of kind 2 or of its favourite
            // family around home. A larder-keeping nature stores near home. Everyone else hides
            // the thing at random.
            if (L.Garden >= 120 && (o.Kind == 2 || SproutsTo(o.Kind) == nat.FavFam) && w.Home >= 0)
                RingSpot(v, sim, w, out tx, out ty);
            else if (nat.Cache == 1 && w.Home >= 0)
                LarderSpot(v, sim, w, out tx, out ty);
            else
            {
                // Random hiding: one of 16 bearings and a distance of 2 to 6 units from the
                // resident, both hashed from the round. For example, U01 = 0.5 gives 4 units.
                uint h = HS(v, sim, v.Round, 2828L);
                int d = (int)(h % 16u);
                double r = (2.0 + U01(Rng.Fmix32(h)) * 4.0) / v.Span;
                tx = World2D.ClampWall(w.X + Weather.DirX(d) * r);
                ty = World2D.ClampWall(w.Y + Weather.DirY(d) * r);
            }
            // SpotOk keeps the chosen spot off blocked ground and out of the pond.
            SpotOk(v, ref tx, ref ty);
            // Carry reason 4 marks a bury trip; DeliverPull steers to BuryX/BuryY and StepCarry
            // applies the stricter drop rules for it.
            if (!World2DCarry.PickUp(sim, idx, 4, null)) return false;
            L.BuryX = tx; L.BuryY = ty;
            L.BuryFaked = false;
            // Clears the progress tracker that StepCarry uses to give up on a trip that stops
            // getting closer.
            L.BuryBest = -1; L.BuryGoSince = -1L;
            return true;
        }

        /// <summary>One buryable object within reach: loose, unlocked, not fresh, not held, and a wild thing.</summary>
        internal static bool BuryableAt(ValeShared v, int idx, World w0, double u)
        {
            var o = v.Objects[idx];
            // Rules out objects that are absent, already carried, locked (for example an offered
            // keepsake), fresh, or in the hand.
            if (o == null || !o.Present || o.Carried || o.Locked || o.Fresh > 0 || idx == v.Held) return false;
            if (!Buriable(o.Kind)) return false;
            // The reach u is in units; DistU converts world fractions through v.Span.
            if (DistU(v, w0.X, w0.Y, o.X, o.Y) > u) return false;
            return WildEntry(v, idx) >= 0;
        }
        /// <summary>The nearest buryable object within the reach — first index wins a tie, fixed order.</summary>
        internal static int NearestBuryable(ValeShared v, World w0, double u)
        {
            // bd starts at the reach, so nothing farther is ever picked. Each accepted object
            // lowers bd to its own distance, so later candidates must be no farther.
            int best = -1; double bd = u;
            for (int i = 0; i < v.Objects.Count; i++)
            {
                var o = v.Objects[i];
                if (o == null || !o.Present || o.Carried || !Buriable(o.Kind)) continue;
                double d = DistU(v, w0.X, w0.Y, o.X, o.Y);
                // The cheap checks above run first; BuryableAt then repeats them and adds the
                // lock, freshness, hand and wild-entry checks.
                if (d > bd || !BuryableAt(v, i, w0, u)) continue;
                bd = d; best = i;
            }
            return best;
        }
        private static int SproutsTo(int kind)
        {
            // Maps a seed kind to the flora family it grows into: 10 to 1, 5 to 2, 8 to 3. Kind 2
            // returns -1 here because SproutFam picks its family from a hash.
            switch (kind)
            {
                case 10: return 1;
                case 5:  return 2;
                case 8:  return 3;
            }
            return -1;
        }
        internal static void LarderSpot(ValeShared v, Sim sim, World w0, out double x, out double y)
        {
            // The hash keys do not include the round, so each resident always gets the same
            // bearing. Its larders therefore cluster on one side of home, 2.5 units out.
            int d = (int)HS(v, sim, 1736165L, 423L) & 15;
            x = World2D.ClampWall(World2D.CellX(w0.Home) + Weather.DirX(d) * 2.5 / v.Span);
            y = World2D.ClampWall(World2D.CellY(w0.Home) + Weather.DirY(d) * 2.5 / v.Span);
        }
        /// <summary>
        /// Somewhere to plant on purpose: the buddy's own bed when there is one, otherwise a spot 3.5u
        /// from home on a bearing from her own rand.
        /// </summary>
        private static void RingSpot(ValeShared v, Sim sim, World w0, out double x, out double y)
        {
            // A bed from Craft takes priority. Otherwise the bearing changes with the round, so
            // deliberate plantings spread around a 3.5-unit ring about home.
            if (v.Craft != null && Craft.BedSpot(v, sim, out x, out y)) return;
            int d = (int)HS(v, sim, v.Round, 1050L) & 15;
            x = World2D.ClampWall(World2D.CellX(w0.Home) + Weather.DirX(d) * 3.5 / v.Span);
            y = World2D.ClampWall(World2D.CellY(w0.Home) + Weather.DirY(d) * 3.5 / v.Span);
        }

        /// <summary>
        /// Walks <paramref name="x"/>/<paramref name="y"/> out in rings of 1..3u until a plant could root there.
        /// </summary>
        private static bool RootSpot(ValeShared v, WildsState w, ref double x, ref double y)
        {
            // Tries the spot itself, then 16 bearings at 1, 2 and 3 units, nearest ring first: up
            // to 49 candidates. Each candidate is first adjusted by World2DFoot.ThingAt before
            // Roots checks it. On failure x and y are left unchanged.
            if (Roots(v, w, x, y)) return true;
            for (int dist = 1; dist <= 3; dist++)
                for (int d = 0; d < 16; d++)
                {
                    double tx = World2D.ClampWall(x + Weather.DirX(d) * dist / v.Span);
                    double ty = World2D.ClampWall(y + Weather.DirY(d) * dist / v.Span);
                    World2DFoot.ThingAt(v, 2, -1, ref tx, ref ty);
                    if (Roots(v, w, tx, ty)) { x = tx; y = ty; return true; }
                }
            return false;
        }
        /// <summary>Room for a small plant here: clear of other flora, open ground, and not in the pond.</summary>
        private static bool Roots(ValeShared v, WildsState w, double x, double y)
        {
            // A plant needs 2.2 units clear of other flora, open grid ground, and a spot outside
            // the pond with a 0.8-unit margin.
            return !NearFlora(v, w, x, y, 2.2)
                && World2D.IsOpen(v.Grid, x, y)
                && (w.Pond == null || !InWater(v, w.Pond, x, y, 0.8));
        }
        /// <summary>Keep a thing ashore: snap it to an open spot, then, if it is
        /// submerged, walk it out to just beyond the waterline in the direction it lay from the centre.</summary>
        private static void SpotOk(ValeShared v, ref double x, ref double y)
        {
            var w = v.Wilds;
            // ThingAt adjusts the spot the way kind 2 would be placed before the pond check runs.
            World2DFoot.ThingAt(v, 2, -1, ref x, ref y);
            if (w != null && w.Pond != null && InWater(v, w.Pond, x, y, 0.6))
            {
                double ux, uy;
                // A spot exactly at the pond centre has no direction, so +x is used.
                if (!World2D.Unit(x - w.Pond.X, y - w.Pond.Y, out ux, out uy)) { ux = 1.0; uy = 0.0; }
                // dOut is the larger pond radius at the current fill plus 1.2 units, so the thing
                // lands just past the waterline. A second ThingAt then settles it on land.
                double dOut = Math.Max(w.Pond.Rx, w.Pond.Ry) * WaterFrac(w.Pond) + 1.2 / v.Span;
                x = World2D.ClampWall(w.Pond.X + ux * dOut);
                y = World2D.ClampWall(w.Pond.Y + uy * dOut);
                World2DFoot.ThingAt(v, 2, -1, ref x, ref y);
            }
        }
        /// <summary>Called from the sim the round a carried thing is set down in the ground.</summary>
        internal static void FinishBury(ValeShared v, Sim sim, WildsLife L)
        {
            // Runs when the bury act (act 1) ends, with the carried object still on the resident.
            var w = v.Wilds;
            var w0 = sim.World;
            int oi = sim.Soc.CarryIdx;
            // If the carry was lost during the act, nothing is buried.
            if (oi < 0 || oi >= v.Objects.Count || !v.Objects[oi].Carried) return;
            var o = v.Objects[oi];
            int kind = o.Kind;
            Nature nat = Nature.Of(sim);
            // Gardened and larder are recomputed here with the same rules TryBury used to pick the
            // spot.
            bool gardened = L.Garden >= 120
                && (kind == 2 || SproutsTo(kind) == nat.FavFam);
            bool larder = !gardened && nat.Cache == 1 && w0.Home >= 0;
            int id = AddCache(v, w, kind, L.BuryX, L.BuryY, sim.GenomeSeed, larder, gardened);
            if (id < 0) { World2DBuild.Drop(sim); return; } // the bound refused: the buddy simply puts it down
            // A thing tracked as wild hands its web bookkeeping over to the cache and leaves the
            // Wild list. An untracked gardened seed instead starts a fresh garden seed record.
            int wi = WildEntry(v, oi);
            if (wi >= 0)
            {
                WildWeb.ThingToCache(v, w, w.Wild[wi], id);
                w.Wild.RemoveAt(wi);
            }
            else if (gardened)
            {
                int fam = SproutsTo(kind);
                if (fam >= 0) WildWeb.GardenSeed(v, sim, id, fam);
            }
            // The object stays in the list but is hidden: not present, no lifetime, no motion.
            o.Carried = false; o.Present = false; o.Ttl = -1;
            o.Vx = 0; o.Vy = 0;
            sim.Soc.CarryIdx = -1;
            sim.Play.CarryWhy = 0;
            sim.Play.CarryFor = null;
            // Only ordinary caches go into the resident's memory. A larder is found through its By
            // seed, and a planted cache is meant to be forgotten so it can sprout.
            if (!gardened && !larder) Remember(sim, L, id);
            L.Buried += 1; w.Burials += 1;
            if (gardened) { L.Planted += 1; First(sim, L, 128, "planted a seed on purpose"); }
            First(sim, L, 1, "buried something for later");
            // After a burial the resident cannot start another for 360 rounds.
            L.BuryCool = v.Round + 360L;
            BiochemStep.FireStim(sim, 1, 8d, 0);
            // v.Snap is read in step with v.Residents by index; the loop stops at the shorter of
            // the two.
            int self = v.Residents.IndexOf(sim);
            for (int i = 0; i < v.Residents.Count && v.Snap != null && i < v.Snap.Length; i++)
            {
                if (i == self) continue;
                var r = v.Residents[i];
                var nb = v.Snap[i];
                // Watchers must be alive, awake, not carried and not faulted, and must see the
                // burial spot.
                if (r == null || nb == null || !nb.Alive || nb.Asleep || nb.Carried || v.IsFaulted(r)) continue;
                if (!World2DSoc.Sees(v.Span, nb, w0.X, w0.Y)) continue;
                var rl = LifeOf(r);
                if (!gardened && !larder) Remember(r, rl, id); // a thing everyone buries is not secret
                if (gardened) Lesson(r, rl, 6);               // watching her put one in is a lesson
            }
        }

        /// <summary>Whether a watched buddy fakes its burial first; hunters fake more often.</summary>
        internal static bool WouldFake(ValeShared v, Sim sim, WildsLife L)
        {
            // A burial counts as watched when any other awake, uncarried, living resident sees the
            // burier's spot.
            var w0 = sim.World;
            int self = v.Residents.IndexOf(sim);
            bool watched = false;
            for (int i = 0; i < v.Residents.Count && v.Snap != null && i < v.Snap.Length && !watched; i++)
            {
                if (i == self) continue;
                var nb = v.Snap[i];
                if (nb != null && nb.Alive && !nb.Asleep && !nb.Carried && World2DSoc.Sees(v.Span, nb, w0.X, w0.Y))
                    watched = true;
            }
            if (!watched) return false;
            Nature nat = Nature.Of(sim);
            int odds = 3;
            // Odds 3 means a one-in-three chance. Hunt natures 1 and 2 get Math.Max(1, 3 / 2) = 1,
            // so when watched they always fake.
            if (nat.Hunt == 1 || nat.Hunt == 2) odds = Math.Max(1, odds / 2);
            // The hash includes the round, so the choice is repeatable on every replica but
            // changes from round to round.
            return HS(v, sim, v.Round, 4004L) % (uint)odds == 0u;
        }
        /// <summary>The fake is done: the real spot moves 3u away on a fresh bearing.</summary>
        internal static void FinishFake(ValeShared v, Sim sim, WildsLife L)
        {
            // Moves the real spot 3 units on a fresh hashed bearing. BuryFaked = true then stops
            // Arrive from faking a second time at the new spot.
            int d = (int)HS(v, sim, v.Round, 4005L) & 15;
            double x = World2D.ClampWall(L.BuryX + Weather.DirX(d) * 3.0 / v.Span);
            double y = World2D.ClampWall(L.BuryY + Weather.DirY(d) * 3.0 / v.Span);
            SpotOk(v, ref x, ref y);
            L.BuryX = x; L.BuryY = y;
            L.Faked += 1;
            L.BuryFaked = true;
            // Resets the progress tracker because the destination has changed.
            L.BuryBest = -1; L.BuryGoSince = -1L;
        }
        /// <summary>The nearest cache the buddy knows of, or -1 when food lying about is closer.</summary>
        internal static int DigTarget(ValeShared v, Sim sim, WildsLife L)
        {
            // Only caches this resident knows are candidates: its own larders, plus ids in its
            // CacheIds.
            var w = v.Wilds;
            var w0 = sim.World;
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < w.Caches.Count; i++)
            {
                var c = w.Caches[i];
                bool known = (c.Larder && c.By == sim.GenomeSeed) || L.CacheIds.Contains(c.Id);
                if (!known) continue;
                double d = DistU(v, w0.X, w0.Y, c.X, c.Y);
                if (d < bd) { bd = d; best = i; }
            }
            if (best < 0) return -1;
            Target food = World2DStep.NearestIngestible2D(w0, World2DStep.OfferedIdx(sim));
            // The food distance, divided by a fixed factor, is compared with the cache distance.
            // If food is closer, digging is skipped.
            if (food != null && food.Dist / 0.015714285714285715 < bd) return -1;
            return best;
        }
        /// <summary>Digging is done: the cache comes back up as a wild thing, and may be carried to a friend.</summary>
        internal static void FinishDig(ValeShared v, Sim sim, WildsLife L)
        {
            var w = v.Wilds;
            // ActS holds the cache id; Approach starts act 2 with c.Id.
            int ci = CacheIndex(w, L.ActS);
            if (ci < 0)
            {
                // The cache is already gone, so it is forgotten and act 14 starts at the dig spot.
                L.CacheIds.Remove(L.ActS);
                StartAct(v, sim, L, 14, -1, -1, L.ActX, L.ActY);
                return;
            }
            var c = w.Caches[ci];
            // Without room for a new object or wild entry, the act ends and the cache stays in the
            // ground.
            if (World2DBuild.RoomFor(v) < 7 || w.Wild.Count >= WildsTune.MaxWild(v)) return;
            // Raided means the cache was buried by someone else.
            bool raided = c.By != sim.GenomeSeed;
            int kind = c.Kind;
            double x = c.X, y = c.Y;
            // The cache is removed first, which also purges its id from every memory. The local c
            // is still used below for the web hand-over.
            RemoveCache(v, w, ci);
            // The dug-up thing is a fresh wild object with 400 rounds of rot.
            int oi = MakeWild(v, w, kind, x, y, 400);
            WildWeb.CacheToThing(v, w, c, oi);
            L.Dug += 1;
            // Caches from the world (empty By) and from the curator do not count as raids.
            if (raided && c.By != "" && c.By != "curator") L.Raided += 1;
            if (oi < 0) return;
            string friend = World2DKin.BestFriend(sim);
            // Only kinds 10, 0, 2 and 5 are carried to a friend, and only when the resident has a
            // best friend.
            if (friend == null || (kind != 10 && kind != 0 && kind != 2 && kind != 5)) return;
            int fi = -1;
            for (int i = 0; i < v.Residents.Count; i++)
                if (v.Residents[i] != null && v.Residents[i].GenomeSeed == friend) { fi = i; break; }
            if (fi < 0 || v.Snap == null || fi >= v.Snap.Length || v.Snap[fi] == null
                || !v.Snap[fi].Alive || v.Snap[fi].Carried) return;
            // The friend must be alive, uncarried and within 12 units.
            if (DistU(v, sim.World.X, sim.World.Y, v.Snap[fi].X, v.Snap[fi].Y) > 12.0) return;
            // A bond of 160 or more shares every time; otherwise one time in three, by a
            // round-keyed hash.
            int odds = World2DKin.BondOf(sim, friend) >= 160.0 ? 1 : 3;
            if (HS(v, sim, v.Round, 1444L) % (uint)odds != 0u) return;
            // Carry reason 2 with the friend's seed as the target; the kin bond is bumped only if
            // the pickup succeeds.
            if (!World2DCarry.PickUp(sim, oi, 2, friend)) return;
            L.Shared += 1;
            World2DKin.Bump(sim, friend, 6.0);
            First(sim, L, 16384, "shared its stash with a friend");
        }
        internal static void Lesson(Sim r, WildsLife L, int amount)
        {
            // Garden saturates at 255. Crossing 120 is what TryBury and FinishBury test, and the
            // first crossing records a milestone. For example, 110 + 30 gives 140, and the
            // milestone fires.
            int before = L.Garden;
            L.Garden = Sat(L.Garden + amount);
            if (before < 120 && L.Garden >= 120) First(r, L, 32768, "learned to garden");
        }
        internal static void SawItGrow(ValeShared v, Sim r, WildsLife L, Flora f)
        {
            // Seen stops this plant from teaching the same lesson twice; the 40 points count
            // toward the 120 gardening threshold.
            f.Seen = true;
            L.SproutsSeen += 1;
            Lesson(r, L, 40);
            First(r, L, 2, "saw its seed grow");
            BiochemStep.FireStim(r, 1, 50.0, 0);
            World2DSoc.NudgeDecision(r, 4, 0.06 * World2DSoc.LearnEnv(r) * 1.0);
        }
        /// <summary>The curator plants the held thing; buddies nearby learn from it.</summary>
        internal static bool PlantHeld(ValeShared v, int idx)
        {
            // CanPlant covers the hand, kind, flora cap and wild-entry checks.
            if (!CanPlant(v, idx)) return false;
            var w = v.Wilds;
            var o = v.Objects[idx];
            // wi is taken before AddCache; AddCache touches only Caches, so the index still points
            // at this object's entry when it is removed below.
            int wi = WildEntry(v, idx);
            double x = o.X, y = o.Y;
            SpotOk(v, ref x, ref y);
            if (!RootSpot(v, w, ref x, ref y)) return false;
            // Planted by "curator", which FinishDig does not count as a raid.
            if (AddCache(v, w, o.Kind, x, y, "curator", false, true) < 0) return false;
            w.Wild.RemoveAt(wi);
            o.Present = false; o.Ttl = -1;
            o.Vx = 0; o.Vy = 0;
            // The hand is emptied once the thing is in the ground.
            v.Held = -1;
            w.HandPlanted += 1;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var r = v.Residents[i];
                // Each resident who is up within 20 units gains 30 garden points.
                if (Up(v, r) && !(DistU(v, r.World.X, r.World.Y, x, y) > 20.0))
                    Lesson(r, LifeOf(r), 30);
            }
            return true;
        }
        internal static int HarvestShake(ValeShared v, Sim sim, int floraId)
        {
            // Returns the new object index, or -1 when nothing drops.
            var w = v.Wilds;
            if (w == null) return -1;
            int fi = FloraIndex(w, floraId);
            if (fi < 0) return -1;
            var fl = w.Flora[fi];
            // The plant must be at least halfway to its natural fruit drop; FruitT resets to 0
            // when shaking succeeds.
            if (fl.FruitT < WildsTune.FruitEco(v, fl.Fam) / 2) return -1;
            int kind = DropKind(v, w, fl, true);
            var w0 = sim.World;
            if (kind < 0 || World2DBuild.RoomFor(v) < 7) return -1;
            // The drop appears 0.8 units ahead of the resident's heading.
            int oi = MakeWild(v, w, kind, w0.X + w0.Hx * 0.8 / v.Span, w0.Y + w0.Hy * 0.8 / v.Span, 400);
            if (oi >= 0)
            {
                fl.FruitT = 0;
                LifeOf(sim).Shakes++;
            }
            return oi;
        }
        internal static void Pull(ValeShared v, WildsState w, int fi)
        {
            // Keeps the position, because the plant entry is gone after RemoveAt.
            var fl = w.Flora[fi];
            double x = fl.X, y = fl.Y;
            // The listener runs before removal, so it still sees the plant in w.Flora.
            if (PlantPulled != null) PlantPulled(v, w, fl);
            w.Flora.RemoveAt(fi);
            Enrich(v, w, x, y, 10);
        }
        internal static void Enrich(ValeShared v, WildsState w, double x, double y, int amount)
        {
            // Soil is a 16x16 grid; a point outside it is ignored instead of throwing.
            const int N = 16;
            int gx = World2D.Idx(x, N);
            int cell = World2D.Idx(y, N) * N + gx;
            if (cell < 0 || cell >= w.Soil.Length) return;
            int s = w.Soil[cell] + amount;
            // Saturates at 255; for example, 250 + 10 stores 255.
            w.Soil[cell] = (byte)(s > 255 ? 255 : s);
        }
        public static bool IsRare(ValeShared v, int objId)
        {
            // About one id in five is rare, fixed by a hash of the id, so rarity never changes and
            // needs no storage.
            return v != null && objId > 0 && H(v, (uint)objId, 7u) % 5u == 0u;
        }
        private static bool FindKind(int kind)
        {
            // Kinds 17, 18 and 19 are found things; RainEnded makes 17 and 19, FindRound makes 18.
            return kind == 17 || kind == 18 || kind == 19;
        }

        private static void WildRound(ValeShared v, WildsState w)
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = w.Wild.Count - 1; i >= 0; i--)
            {
                var wt = w.Wild[i];
                int oi = ObjIndex(v, wt.ObjId);
                var o = oi >= 0 ? v.Objects[oi] : null;
                // The entry is dropped when its object is gone, its kind changed (the id was
                // reused), or it is neither present nor carried.
                if (o == null || o.Kind != wt.Kind || (!o.Present && !o.Carried))
                {
                    WildWeb.ThingGone(w, wt);
                    w.Wild.RemoveAt(i);
                    continue;
                }
                // A carried or held thing is not still, so Still restarts from 0.
                if (o.Carried || oi == v.Held) { wt.Still = 0; continue; }
                // Still counts eco rounds spent unmoved; SeedRound plants a kind-2 seed after 300
                // of them.
                if (o.X == wt.X && o.Y == wt.Y) wt.Still += 1;
                else { wt.Still = 0; wt.X = o.X; wt.Y = o.Y; }
                // An offer not taken within 720 rounds expires and the object is unlocked so it
                // can be picked up again.
                if (wt.Offered && wt.OfferRound >= 0L && v.Round - wt.OfferRound > 720L)
                {
                    wt.Offered = false; wt.Giver = null; wt.OfferRound = -1L;
                    o.Locked = false;
                }
                // A negative Rot means the thing never rots, as with found things made with rot
                // -1.
                if (wt.Rot < 0) continue;
                // In a cold vivarium part of the day, rot advances only on every NorvanorColdRot-th
                // round. Everywhere else it advances every round.
                if (!v.Vivarium || WildsTune.NorvanorColdRot <= 1 || ClimateTable.TEMP[Climate.PartOf(v.Tick)] >= 0
                    || w.Eco % WildsTune.NorvanorColdRot == 0L)
                    wt.Rot -= 1;
                // Rot reached zero: the object is hidden and its nutrients go to the web or
                // straight into the soil cell.
                if (wt.Rot <= 0)
                {
                    // Kinds 13 and 14 are small, adding 8 to the soil; other kinds add 18.
                    int cell = CellOf(o.X, o.Y, 16);
                    bool small = o.Kind == 13 || o.Kind == 14;
                    if (w.Web != null) WildWeb.ThingRot(w, wt, o.X, o.Y);
                    else w.Soil[cell] = (byte)Sat(w.Soil[cell] + (small ? 8 : 18));
                    o.Present = false; o.Ttl = -1;
                    o.Vx = 0; o.Vy = 0;
                    o.Locked = false;
                    w.Wild.RemoveAt(i);
                    w.Rotted += 1;
                }
            }
        }
        private static void SoilRound(ValeShared v, WildsState w, WeatherNow now)
        {
            // Without a web, Critters does the full soil work; with a web, only the turning.
            if (w.Web == null) Critters.SoilWork(v, w, now);
            else Critters.TurnSoil(v, w);
            // Every 20 eco rounds, each wear cell fades by 1. A wear of 6 (one crossing) takes 120
            // eco rounds to vanish.
            if (w.Eco % 20L == 0L)
            {
                bool faded = false;
                for (int i = 0; i < w.Wear.Length; i++)
                {
                    int wear = w.Wear[i];
                    if (wear > 0) { w.Wear[i] = (byte)(wear > 1 ? wear - 1 : 0); faded = true; }
                }
                if (faded) w.MarksStamp += 1;
            }
        }
        private static void RainEnded(ValeShared v, WildsState w)
        {
            // Runs once when a rain spell (kind 3 or 4) gives way to another spell; EcoRound
            // detects the change.
            if (v.Craft != null) Craft.RainEnded(v, w);
            var pd = w.Pond;
            if (pd != null)
            {
                // One or two finds of kind 17, keyed on the eco round.
                int n = 1 + ((int)H(v, 1505u, (uint)w.Eco) & 1);
                for (int k = 0; k < n; k++)
                {
                    uint h = H(v, 1506u, (uint)(w.Eco * 4L + k));
                    int d = (int)h & 15;
                    // Each lands 0.6 to 1.4 units beyond the current waterline on a hashed
                    // bearing. Rot -1 means they never rot.
                    double r = Math.Max(pd.Rx, pd.Ry) * WaterFrac(pd) + (0.6 + U01(Rng.Fmix32(h)) * 0.8) / v.Span;
                    if (MakeWild(v, w, 17, World2D.ClampWall(pd.X + Weather.DirX(d) * r),
                        World2D.ClampWall(pd.Y + Weather.DirY(d) * r), -1) >= 0)
                        w.Finds += 1;
                }
            }
            for (int i = 0; i < w.Turned.Length; i++)
            {
                // Turned ground with soil of at least 110 has a one-in-30 chance per cell to yield
                // a kind 19 find. The turned mark is cleared only when the find is made.
                if (w.Turned[i] == 0 || w.Soil[i] < 110 || H(v, 3147u, (uint)(i * 131 + w.Eco)) % 30u != 0u) continue;
                double x = World2D.CellX(i), y = World2D.CellY(i);
                if (World2D.IsOpen(v.Grid, x, y) && MakeWild(v, w, 19, x, y, -1) >= 0)
                {
                    w.Turned[i] = 0;
                    w.Finds += 1;
                }
            }
        }
        private static void FindRound(ValeShared v, WildsState w, WeatherNow now)
        {
            // A bird tree, if any, drops a kind 18 find one eco round in 120, 1.35 to 2.55 units
            // from the tree.
            int tree = Critters.BirdTree(v, w, w.Eco);
            if (tree < 0 || H(v, 4064u, (uint)w.Eco) % 120u != 0u) return;
            var fl = w.Flora[tree];
            uint h = H(v, 4065u, (uint)w.Eco);
            int d = (int)h & 15;
            double r = (1.35 + U01(Rng.Fmix32(h)) * 1.2) / v.Span;
            if (MakeWild(v, w, 18, World2D.ClampWall(fl.X + Weather.DirX(d) * r),
                World2D.ClampWall(fl.Y + Weather.DirY(d) * r), -1) >= 0)
                w.Finds += 1;
        }

        /// <summary>A buddy picks up a rare found thing to bring to the hand.</summary>
        public static bool TryKeepsake(Sim sim, int idx)
        {
            // Keepsake pickup: the resident carries a rare find toward the hand, and FinishGive
            // offers it.
            var w0 = sim.World;
            var v = w0 == null ? null : w0.Shared;
            var w = v == null ? null : v.Wilds;
            if (w == null || w.Disabled) return false;
            if (idx < 0 || idx >= v.Objects.Count) return false;
            var o = v.Objects[idx];
            if (o == null || !o.Present || o.Carried || o.Locked || idx == v.Held || !FindKind(o.Kind)) return false;
            int wi = WildEntry(v, idx);
            // Only never-rotting, unoffered wild things qualify, which in practice means the found
            // kinds.
            if (wi < 0 || w.Wild[wi].Rot >= 0 || w.Wild[wi].Offered) return false;
            if (!IsRare(v, o.Id) || !Up(v, sim) || sim.Soc.CarryIdx >= 0 || World2DPlay.InBout(sim)) return false;
            var ch = sim.Chem;
            // Chemicals 16, 19 and 17 at these levels block the errand.
            if (ch[16] >= 200.0 || ch[19] >= 110.0 || ch[17] >= 160.0) return false;
            // The hand must have been seen within 1800 units of the resident's bio clock.
            if (!sim.HandT.HasValue || sim.Clocks.Bio - sim.HandT.Value > 1800L) return false;
            if (!World2DCarry.PickUp(sim, idx, 5, null)) return false;
            // KeepRound records when the carry started; StepCarry gives up after 1200 rounds
            // without the hand.
            LifeOf(sim).KeepRound = v.Round;
            return true;
        }
        internal static void FinishGive(ValeShared v, Sim sim, WildsLife L)
        {
            // Runs when act 13 ends near the hand.
            var w = v.Wilds;
            int oi = sim.Soc.CarryIdx;
            if (oi < 0 || oi >= v.Objects.Count || !v.Objects[oi].Carried) return;
            // The object is dropped where the resident stands and locked, so no one else picks it
            // up while it is on offer.
            World2DBuild.Drop(sim);
            var o = v.Objects[oi];
            o.Locked = true;
            int wi = WildEntry(v, oi);
            if (wi >= 0)
            {
                // Marks the offer with the giver's seed and round; OfferedBy and TakeKeepsake
                // match on Giver, and WildRound expires the offer after 720 rounds.
                var wt = w.Wild[wi];
                wt.Offered = true;
                wt.Giver = sim.GenomeSeed;
                wt.OfferRound = v.Round;
                wt.X = o.X; wt.Y = o.Y;
            }
            BiochemStep.FireStim(sim, 13, 70.0, 0);
        }
        internal static bool TakeKeepsake(Sim giver, int idx)
        {
            // Called when the offered thing is taken; only the giver's own offer can be taken
            // through that giver.
            var w0 = giver == null ? null : giver.World;
            var v = w0 == null ? null : w0.Shared;
            var w = v == null ? null : v.Wilds;
            if (w == null || idx < 0 || idx >= v.Objects.Count || !giver.Alive) return false;
            var o = v.Objects[idx];
            int wi = WildEntry(v, idx);
            if (o == null || !o.Present || wi < 0 || !w.Wild[wi].Offered || w.Wild[wi].Giver != giver.GenomeSeed) return false;
            var L = LifeOf(giver);
            // A resident keeps at most 12 keepsakes; the oldest is dropped to make room.
            if (L.Keepsakes.Count >= 12) L.Keepsakes.RemoveAt(0);
            L.Keepsakes.Add(new Keepsake { Kind = o.Kind, Rare = true, Tick = v.Tick, ObjId = o.Id, Day = giver.Days });
            w.Wild.RemoveAt(wi);
            // The taken object is hidden and unlocked, and its wild entry was removed just above.
            o.Present = false; o.Ttl = -1; o.Locked = false;
            o.Vx = 0; o.Vy = 0;
            L.Gifts += 1;
            w.Keepsakes += 1;
            BiochemStep.FireStim(giver, 13, 140.0, 0);
            First(giver, L, 512, "gave you a keepsake");
            return true;
        }
        /// <summary>Open, dry cells of the 16-grid; cached per tick.</summary>
        internal static int PlantableCells(ValeShared v)
        {
            // Counts cells of the 16x16 grid that are open and at least 0.8 units clear of the
            // pond.
            var w = v.Wilds;
            if (w == null) return 0;
            // Computed at most once per tick; later calls in the same tick return the cached
            // count.
            if (w.PlantTick == v.Tick) return w.PlantN;
            const int N = 16;
            int n = 0;
            for (int gy = 0; gy < N; gy++)
                for (int gx = 0; gx < N; gx++)
                {
                    // Tests each cell at its centre.
                    double x = (gx + 0.5) / N, y = (gy + 0.5) / N;
                    if (World2D.IsOpen(v.Grid, x, y) && (w.Pond == null || !InWater(v, w.Pond, x, y, 0.8))) n++;
                }
            w.PlantTick = v.Tick;
            w.PlantN = n;
            return n;
        }

        private static void FoundFlora(ValeShared v, WildsState w, IList<double[]> avoid)
        {
            // The starting flora target is 6 plus 2 per resident. A vivarium raises it to at least
            // cap/NorvanorStartShare. Everything is held to half the cap, to leave room for growth.
            int want = 6 + 2 * v.Residents.Count;
            int cap = WildsTune.MaxFlora(v);
            if (v.Vivarium && want < cap / WildsTune.NorvanorStartShare) want = cap / WildsTune.NorvanorStartShare;
            if (want > cap / 2) want = cap / 2;
            // With 3 residents want is 12. With a cap of 40 that stays 12, since the cap/2 limit
            // is 20.
            for (int k = 0; k < want; k++)
            {
                // Picks the family by weight. A non-vivarium uses FOUND_FAM_W, where family 2 is
                // somewhat less common than the others.
                int fam = PickW(v.Vivarium ? WildsTune.NorvanorFamW : FOUND_FAM_W, H(v, 3840u, (uint)k));
                double x = 0.0, y = 0.0;
                bool placed = false;
                // Up to 32 tries per plant. When there is a pond, even tries aim at a ring around
                // it and odd tries anywhere in the inner 0.08..0.92 of the world.
                for (int tries = 0; tries < 32 && !placed; tries++)
                {
                    uint h = H(v, 3841u, (uint)(k * 32 + tries));
                    if (w.Pond != null && (tries & 1) == 0)
                    {
                        int d = (int)h & 15;
                        // The ring distance is in units: the pond's larger radius plus 1.5 to 8.5
                        // units.
                        double r = Math.Max(w.Pond.Rx, w.Pond.Ry) * v.Span + 1.5 + U01(Rng.Fmix32(h)) * 7.0;
                        x = w.Pond.X + Weather.DirX(d) * r / v.Span;
                        y = w.Pond.Y + Weather.DirY(d) * r / v.Span;
                    }
                    else
                    {
                        x = 0.08 + U01(h) * 0.84;
                        y = 0.08 + U01(Rng.Fmix32(h ^ 1540483477u)) * 0.84;
                    }
                    // A spot must pass FoundOk, stay 1.2 units out of the pond, keep 3.52 units
                    // from other flora, and leave vivarium walkways.
                    placed = FloraFits(v, w, avoid, x, y, 3.5200000000000005) && RoomToGrow(v, w, x, y, fam);
                }
                // A plant that finds no spot is skipped, so fewer than want may be founded.
                if (!placed) continue;
                uint hs = H(v, 3842u, (uint)k);
                int roll = (int)(hs % 100u);
                // The roll gives stage 1 for 25%, stage 2 for 25%, stage 3 for 30% and stage 4 for
                // 20%.
                int stage = roll < 25 ? 1 : roll < 50 ? 2 : roll < 80 ? 3 : 4;
                if (v.Vivarium && fam == 1 && WildsTune.NorvanorStapleAllYear) stage = roll < 25 ? 3 : 4;
                // Life spans 3600 to 7199 eco rounds. Age starts below half of it and Grow below
                // 700, so founded plants do not all age or ripen together.
                int life = 3600 + (int)(Rng.Fmix32(hs) % 3600u);
                w.Flora.Add(new Flora { Id = w.NextId++, Fam = fam, Stage = stage, Grow = (int)((hs >> 7) % 700u),
                    Water = 160, Hp = 255, Age = (int)((hs >> 11) % (uint)(life / 2)), Life = life,
                    Pollen = stage == 4 ? 200 : 0, X = x, Y = y, Born = v.Tick, By = "" });
            }
        }
        /// <summary>In a vivarium, a grown plant here must leave a walkway to plants, footprint discs and doors.</summary>
        internal static bool RoomToGrow(ValeShared v, WildsState w, double x, double y, int fam)
        {
            // Outside a vivarium, or for a family without a footprint table entry, there is no
            // walkway rule.
            if (v == null || !v.Vivarium || w == null || fam < 0 || fam >= 4) return true;
            FootLayer foot = World2DFoot.Of(v);
            // The walkway is one buddy's width on each side plus NorvanorWayU. The gaps measured below
            // are all grown footprints, even for a plant that is still small.
            double way = 2.0 * foot.BuddyR + WildsTune.NorvanorWayU;
            // Both this plant and every neighbour are measured at their grown footprints.
            double own = WildsTune.FOOT_GROWN[fam];
            for (int i = 0; i < w.Flora.Count; i++)
            {
                var fl = w.Flora[i];
                // With grown footprints of 1.0 and 1.5 and a walkway of 2.0, two plants need at
                // least 4.5 units between centres.
                if (fl.Fam >= 0 && fl.Fam < 4 && DistU(v, x, y, fl.X, fl.Y) < own + WildsTune.FOOT_GROWN[fl.Fam] + way)
                    return false;
            }
            // Footprint discs from other layers also need a walkway gap.
            for (int s = 0; s < foot.SN; s++)
                if (DistU(v, x, y, foot.SX[s], foot.SY[s]) < own + foot.SR[s] + way) return false;
            // House doors need the plant's footprint plus the walkway clear of their doorway.
            if (v.Hearth != null)
                for (int i = 0; i < v.Hearth.Homes.Count; i++)
                    if (Hearth.DoorWayDist(v, v.Hearth.Homes[i], x, y) < own + way) return false;
            return true;
        }
        /// <summary>
        /// True when a buddy-sized body at x, y would overlap some plant's grown footprint.
        /// </summary>
        internal static bool GrownCovers(ValeShared v, double x, double y)
        {
            var w = v == null ? null : v.Wilds;
            if (w == null) return false;
            double br = World2DFoot.BuddyROf(v);
            for (int i = 0; i < w.Flora.Count; i++)
            {
                var fl = w.Flora[i];
                if (fl.Fam >= 0 && fl.Fam < 4 && DistU(v, x, y, fl.X, fl.Y) < WildsTune.FOOT_GROWN[fl.Fam] + br) return true;
            }
            return false;
        }
        private static bool FloraFits(ValeShared v, WildsState w, IList<double[]> avoid, double x, double y, double space)
        {
            // FoundOk keeps a 0.06 edge margin and 1 unit of padding around avoid-discs.
            if (!FoundOk(v, avoid, x, y, 1.0, 0.06)) return false;
            if (w.Pond != null && InWater(v, w.Pond, x, y, 1.2)) return false;
            return !NearFlora(v, w, x, y, space);
        }
        internal static int PickW(int[] wts, uint h)
        {
            // Weighted pick. With {3, 3, 2, 3} the total is 11; h % 11 = 7 subtracts 3, 3, 2 to
            // reach -1 and returns index 2.
            int total = 0;
            for (int i = 0; i < wts.Length; i++) total += wts[i];
            // All-zero or negative weights fall back to index 0.
            if (total <= 0) return 0;
            int pick = (int)(h % (uint)total);
            for (int i = 0; i < wts.Length; i++)
            {
                pick -= wts[i];
                if (pick < 0) return i;
            }
            return 0;
        }
        private static void Brush(ValeShared v, WildsState w, Sim r, WildsLife L, double x, double y)
        {
            // Walks every plant within 1.6 units of the resident.
            for (int i = 0; i < w.Flora.Count; i++)
            {
                var fl = w.Flora[i];
                double d = DistU(v, x, y, fl.X, fl.Y);
                if (d > 1.6) continue;
                if ((fl.Fam == 3 || fl.Fam == 1) && d <= 1.4)
                {
                    // Brushing a stage-4 plant of family 3 or 1 loads the resident with at least
                    // 180 pollen. Brushing a stage-3 plant gives it up to 40 and costs the
                    // resident half of that. For example, 180 pollen gives 40 and leaves 160.
                    if (fl.Stage == 4) { if (L.Pollen < 180) L.Pollen = 180; }
                    else if (fl.Stage == 3 && L.Pollen > 0)
                    {
                        int give = Math.Min(L.Pollen, 40);
                        fl.Pollen = Sat(fl.Pollen + give);
                        L.Pollen = Sat(L.Pollen - give / 2);
                    }
                }
                // A stage-4 plant of family 3 or 0 may hook a burr one time in six. Burr holds a
                // kind (here 2), which StepTick later drops as a cache.
                if (L.Burr < 0 && fl.Stage == 4 && (fl.Fam == 3 || fl.Fam == 0)
                    && HS(v, r, v.Tick, 178L) % 6u == 0u)
                    L.Burr = 2;
            }
        }
        private static void Trample(ValeShared v, WildsState w, double x, double y)
        {
            // Plants in a fenced bed are never trampled.
            if (v.Craft != null && Craft.InFencedBed(v, x, y)) return;
            for (int i = 0; i < w.Flora.Count; i++)
            {
                var fl = w.Flora[i];
                // Only seedlings and young plants (stages 1 and 2) within 0.7 units count;
                // FloraRound reads this counter once per eco round.
                if (fl.Stage <= 2 && DistU(v, x, y, fl.X, fl.Y) <= 0.7) fl.Trample += 1;
            }
        }
        private static void FloraRound(ValeShared v, WildsState w, WeatherNow now)
        {
            // Light 221 gives 1.0; the factor is held to 0.2..1.15 so night never stops growth
            // outright.
            double light = w.Light / 221.0;
            if (light < 0.2) light = 0.2; else if (light > 1.15) light = 1.15;
            int dead = 0;
            for (int i = 0; i < w.Flora.Count; i++)
            {
                var fl = w.Flora[i];
                // The pond lends water by distance; PondReachWater gives up to 180 at the
                // waterline.
                int reach = PondReachWater(v, w, fl.X, fl.Y);
                // Rain that is not kind 6 adds Wet/8, so Wet 200 adds 25. Otherwise a plant loses
                // 1 water per round.
                if (now.Wet > 0 && now.Kind != 6) fl.Water = Sat(fl.Water + now.Wet / 8);
                else fl.Water = Sat(fl.Water - 1);
                // Water never falls below what the pond lends, and a puddle within 3 units keeps
                // it at 140 or more.
                if (fl.Water < reach) fl.Water = reach;
                if (PuddleNear(v, w, fl.X, fl.Y, 3.0) && fl.Water < 140) fl.Water = 140;
                // Dry counts consecutive rounds below the dry line: 30, or a gene-based line for
                // plants with genes.
                if (fl.Water < (fl.Gen != null ? WildWeb.DryLine(fl) : 30)) fl.Dry += 1;
                else fl.Dry = 0;
                fl.Age += 1;
                // Forty or more trample hits in one eco round cost 40 hp; if that kills the plant,
                // cause 9 is recorded unless a cause is already set.
                if (fl.Stage <= 2 && fl.Trample >= 40)
                {
                    fl.Hp = Sat(fl.Hp - 40);
                    if (fl.Hp == 0 && fl.Cause < 0) fl.Cause = 9;
                }
                // Trample counts only within a single eco round.
                fl.Trample = 0;
                // A plant in stages 1 to 4 goes dormant when it reaches its life span or after 400
                // dry rounds, and its growth restarts from zero.
                if (fl.Stage != 5 && (fl.Age >= fl.Life || fl.Dry >= 400) && fl.Stage >= 1)
                {
                    fl.Stage = 5; fl.Grow = 0; fl.Dorm = 0;
                }
                if (fl.Stage == 5)
                {
                    fl.Dorm += 1;
                    // A dormant plant still within its life recovers to stage 3 once it has 80
                    // water and no dry streak. One past its life dies after 240 dormant rounds.
                    if (fl.Age < fl.Life && fl.Water >= 80 && fl.Dry == 0) { fl.Stage = 3; fl.Dorm = 0; }
                    else if (fl.Age >= fl.Life && fl.Dorm >= 240) fl.Hp = 0;
                }
                // Cause 7 finishes a plant left at 1 hp.
                if (fl.Cause == 7 && fl.Hp <= 1) fl.Hp = 0;
                // Dead plants are counted and skipped here; the compaction below removes them, so
                // indices stay stable during this loop.
                if (fl.Hp <= 0) { fl.Hp = 0; dead++; continue; }
                if (fl.Stage == 5) continue;
                // A stage-3 plant that bears goes straight to fruiting, starting halfway to its
                // first drop.
                if (fl.Stage == 3 && WildWeb.Bears(v, fl))
                {
                    fl.Stage = 4;
                    fl.FruitT = WildsTune.FruitEco(v, fl.Fam) / 2;
                }
                int cell = CellOf(fl.X, fl.Y, 16);
                double water = fl.Water / 255.0;
                // The soil factor runs from 0.6 for bare soil to 1.4 for full soil.
                double soil = 0.6 + 0.8 * w.Soil[cell] / 255.0;
                double sun = light;
                // Shade from a grown family-0 plant multiplies sun by 1.3 for family 2 and by 0.6
                // for the rest, unless genes set the factor.
                if (ShadedBy(v, w, fl, i))
                    sun *= fl.Gen != null ? WildWeb.ShadeMul(fl) : fl.Fam == 2 ? 1.3 : 0.6;
                // Every other plant within 2.2 units divides the rate.
                int crowd = 0;
                for (int j = 0; j < w.Flora.Count; j++)
                    if (j != i && DistU(v, fl.X, fl.Y, w.Flora[j].X, w.Flora[j].Y) < 2.2) crowd++;
                // For example, GROW_W = 10, water 0.5, sun 1, soil 1 and one neighbour give 10 *
                // 0.8 * 1 * 1 / 2 = 4 per round.
                double rate = WildsTune.GROW_W[fl.Fam] * (0.3 + water) * sun * soil / (1 + crowd);
                if (v.Vivarium) rate *= WildsTune.NorvanorGrow;
                if (fl.Gen != null)
                {
                    rate *= WildWeb.GrowMul(v, w, fl, now);
                    WildWeb.PlantLight(v, w, fl, sun, now);
                }
                // Seedlings on heavily worn ground (wear 140 or more on the 32-grid) grow at half
                // speed.
                if (fl.Stage == 1 && w.Wear[CellOf(fl.X, fl.Y, 32)] >= 140) rate *= 0.5;
                // Families 0 and 2 need no pollen; the others grow at a quarter rate in stage 3
                // until their pollen reaches 120.
                bool pollinated = fl.Pollen >= 120 || fl.Fam == 0 || fl.Fam == 2;
                if (fl.Stage == 3 && !pollinated) rate /= 4.0;
                int grow = (int)rate;
                // The fractional part becomes one extra point by a hash draw. A rate of 2.3 gives
                // 2, and 3 about 30% of the time.
                if (U01(H(v, (uint)fl.Id, (uint)w.Eco)) < rate - grow) grow++;
                fl.Grow += grow;
                // Growth without genes takes 1 soil point about one round in six, and only while
                // the cell has more than 10.
                if (fl.Gen == null && grow > 0 && w.Soil[cell] > 10)
                    w.Soil[cell] = (byte)(w.Soil[cell] - (H(v, 1293u, (uint)(fl.Id * 7 + w.Eco)) % 6u != 0u ? 0 : 1));
                // At 1000 the plant moves up a stage. A gene-held plant that may not advance is
                // pinned at 999 and retries each round.
                if (fl.Grow >= 1000)
                {
                    bool held = fl.Gen != null
                        && ((fl.Stage < 3 && !WildWeb.StageUp(v, w, fl)) || (fl.Stage == 3 && !WildWeb.InFlower(v, fl, now)));
                    if (held) fl.Grow = 999;
                    else
                    {
                        fl.Grow = 0;
                        if (fl.Stage < 3) fl.Stage += 1;
                        else if (fl.Stage == 3) { fl.Stage = 4; fl.FruitT = WildsTune.FruitEco(v, fl.Fam) / 2; }
                        else if (fl.Stage == 4 && !WildWeb.Bears(v, fl))
                        {
                            fl.Stage = 3; fl.Pollen = 0; fl.PollenGen = null;
                            WildWeb.SeasonEnded(fl);
                        }
                    }
                }
                // FruitT counts rounds since the last drop. Fruiting plants drop at FruitEco;
                // family 0 also sheds every 140 rounds while in stage 3.
                fl.FruitT += 1;
                bool fruiting = fl.Stage == 4;
                bool shedding = fl.Fam == 0 && fl.Stage == 3;
                if ((fruiting && fl.FruitT >= WildsTune.FruitEco(v, fl.Fam)) || (shedding && fl.FruitT >= 140))
                {
                    int kind = DropKind(v, w, fl, fruiting);
                    if (kind >= 0 && Drop(v, w, fl, kind))
                    {
                        // The timer resets only when the drop was actually made, so a refused drop
                        // retries next round.
                        fl.FruitT = 0;
                        if (fruiting) w.Fruits += 1;
                    }
                }
            }
            // Compacts the list in place: survivors move down over the dead, then the tail is
            // removed in one call.
            if (dead > 0)
            {
                int keep = 0;
                for (int i = 0; i < w.Flora.Count; i++)
                {
                    var fl = w.Flora[i];
                    if (fl.Hp <= 0)
                    {
                        // With a web and genes the web takes the remains; otherwise the cell gains
                        // 30 soil.
                        if (fl.Gen != null && w.Web != null) WildWeb.PlantDied(v, w, fl);
                        else
                        {
                            int cell = CellOf(fl.X, fl.Y, 16);
                            w.Soil[cell] = (byte)Sat(w.Soil[cell] + 30);
                        }
                        w.Withered += 1;
                    }
                    else w.Flora[keep++] = fl;
                }
                w.Flora.RemoveRange(keep, w.Flora.Count - keep);
            }
        }
        private static bool ShadedBy(ValeShared v, WildsState w, Flora f, int self)
        {
            // Only grown, non-dormant family-0 plants within 4 units cast shade, and a plant never
            // shades itself.
            for (int i = 0; i < w.Flora.Count; i++)
            {
                if (i == self) continue;
                var o = w.Flora[i];
                if (o.Fam == 0 && o.Stage >= 3 && o.Stage != 5 && DistU(v, f.X, f.Y, o.X, o.Y) < 4.0) return true;
            }
            return false;
        }
        /// <summary>Water the pond lends a root at this point: 180 at the waterline, fading to 0 at 9u.</summary>
        internal static int PondReachWater(ValeShared v, WildsState w, double x, double y)
        {
            // Gives 180 at the waterline, falling linearly to 0 at 9 units beyond it. A plant 4.5
            // units out gets 90; points inside the water count as distance 0.
            var pd = w.Pond;
            if (pd == null) return 0;
            double r = Math.Max(pd.Rx, pd.Ry) * WaterFrac(pd) * v.Span;
            double d = DistU(v, x, y, pd.X, pd.Y) - r;
            if (d < 0.0) d = 0.0;
            if (d >= 9.0) return 0;
            return (int)(180.0 * (1.0 - d / 9.0));
        }
        private static bool PuddleNear(ValeShared v, WildsState w, double x, double y, double u)
        {
            // Only puddles holding at least 40 water count.
            for (int i = 0; i < w.Puddles.Count; i++)
                if (w.Puddles[i].Water >= 40 && DistU(v, x, y, w.Puddles[i].X, w.Puddles[i].Y) < u) return true;
            return false;
        }
        private static int DropKind(ValeShared v, WildsState w, Flora f, bool fruiting)
        {
            // The hash mixes plant id and eco round, so each drop's kind is repeatable yet varies
            // over time.
            uint h = H(v, 3339u, (uint)(f.Id * 131 + w.Eco));
            switch (f.Fam)
            {
                case 0:
                    // Fruiting family 0 picks 13, 14 or 2 by h % 3. Shedding picks 13 or 14 by h %
                    // 2, so shed drops are never kind 2.
                    switch ((int)(h % (uint)(fruiting ? 3 : 2)))
                    {
                        case 1: return 14;
                        case 0: return 13;
                    }
                    return 2;
                case 1:
                    if (!fruiting) return -1;
                    // In a vivarium family 1 drops kind 0 instead of 10. ProductOf's norvanor flag
                    // matches this.
                    return v.Vivarium ? 0 : 10;
                case 2:
                    return fruiting ? 5 : -1;
                case 3:
                    if (!fruiting) return -1;
                    // Family 3 drops kind 8 two times in three and kind 2 otherwise.
                    return h % 3u != 0u ? 8 : 2;
                default:
                    return -1;
            }
        }
        private static bool ProductOf(int fam, int kind)
        {
            // The two-argument form ignores the vivarium swap of kind 0 for family 1.
            return ProductOf(fam, kind, false);
        }
        internal static bool ProductOf(int fam, int kind, bool norvanor)
        {
            // ProductOf lists what each family can drop, matching DropKind.
            switch (fam)
            {
                case 0: return kind == 13 || kind == 14 || kind == 2;
                case 1: return kind == 10 || (norvanor && kind == 0);
                case 2: return kind == 5;
                case 3: return kind == 8 || kind == 2;
                default: return false;
            }
        }
        private static bool Drop(ValeShared v, WildsState w, Flora f, int kind)
        {
            // Drops are refused at the wild-thing bound and when the object list has fewer than 16
            // free slots; in a vivarium each refusal is traced.
            if (w.Wild.Count >= WildsTune.MaxWild(v))
            {
                if (v.Vivarium) v.Trace("the wild things lying about are at the ground's bound ("
                    + WildsTune.MaxWild(v) + "): a plant's drop was not made");
                return false;
            }
            if (World2DBuild.RoomFor(v) < 16)
            {
                if (v.Vivarium) v.Trace("the object list has no room (" + v.Objects.Count + "): a plant's drop was not made");
                return false;
            }
            // Counts this family's products already lying within 2.6 units; at HangOf or more the
            // plant does not drop.
            int hanging = 0;
            for (int i = 0; i < v.Objects.Count; i++)
            {
                var o = v.Objects[i];
                if (o != null && o.Present && ProductOf(f.Fam, o.Kind, v.Vivarium) && DistU(v, o.X, o.Y, f.X, f.Y) < 2.6)
                    hanging++;
            }
            if (hanging >= WildsTune.HangOf(v)) return false;
            // A plant with genes may be vetoed by the web.
            if (f.Gen != null && !WildWeb.CanDrop(w, f, kind)) return false;
            uint h = H(v, 3340u, (uint)(f.Id * 977 + w.Eco));
            // The drop lands 0.7 to 1.7 units beyond the plant's footprint radius on a hashed
            // bearing.
            double r = (FloraR(f) + 0.7 + U01(h) * 1.0) / v.Span;
            int d = (int)(h >> 3) & 15;
            double x = World2D.ClampWall(f.X + Weather.DirX(d) * r);
            double y = World2D.ClampWall(f.Y + Weather.DirY(d) * r);
            // Kinds 13 and 14 rot in 140 eco rounds and other drops in 400.
            int oi = MakeWild(v, w, kind, x, y, kind == 13 || kind == 14 ? 140 : 400);
            if (oi >= 0 && f.Gen != null) WildWeb.Dropped(v, w, f, oi);
            return oi >= 0;
        }
        /// <summary>Append a wild object and its bookkeeping entry. Returns the object index, or -1.</summary>
        internal static int MakeWild(ValeShared v, WildsState w, int kind, double x, double y, int rot)
        {
            // Refuses at the wild bound and for kinds 6 and 4, the same kinds AddCache refuses.
            if (w.Wild.Count >= WildsTune.MaxWild(v)) return -1;
            if (kind == 6 || kind == 4) return -1;
            // The spot is snapped to open ground and then adjusted by ThingAt for this kind before
            // the object is appended.
            World2D.SnapOpen(v.Grid, ref x, ref y);
            World2DFoot.ThingAt(v, kind, -1, ref x, ref y);
            int oi = World2DBuild.Append(v, kind, x, y, false);
            if (oi < 0) return -1;
            var o = v.Objects[oi];
            w.Wild.Add(new WildThing { ObjId = o.Id, Kind = kind, Tick = v.Tick, Rot = rot, X = o.X, Y = o.Y });
            w.Drops += 1;
            // Footprints are rebuilt because the new thing may change them.
            World2DFoot.Rebuild(v);
            return oi;
        }
        private static void SeedRound(ValeShared v, WildsState w, WeatherNow now)
        {
            // In weather kinds 1 and 4, a fruiting plant of family 3 or 0 blows a seed away one
            // eco round in 120. It lands 6 to 12 units downwind as an unowned kind-2 cache.
            if (now.Kind == 1 || now.Kind == 4)
            {
                for (int i = 0; i < w.Flora.Count; i++)
                {
                    var fl = w.Flora[i];
                    if (fl.Stage != 4 || (fl.Fam != 3 && fl.Fam != 0)) continue;
                    uint h = H(v, 993u, (uint)(fl.Id * 31 + w.Eco));
                    if (h % 120u != 0u) continue;
                    double r = (6.0 + U01(Rng.Fmix32(h)) * 6.0) / v.Span;
                    double x = World2D.ClampWall(fl.X + now.WindDx * r);
                    double y = World2D.ClampWall(fl.Y + now.WindDy * r);
                    int id = AddCache(v, w, 2, x, y, "", false, false);
                    if (fl.Gen != null) WildWeb.WindSeed(v, w, fl, id);
                }
            }
            // A kind-2 seed left unmoved for 300 eco rounds plants itself where it lies, unless it
            // is carried, held or on offer.
            for (int i = w.Wild.Count - 1; i >= 0; i--)
            {
                var wt = w.Wild[i];
                if (wt.Kind != 2 || wt.Still < 300 || wt.Offered) continue;
                int oi = ObjIndex(v, wt.ObjId);
                if (oi < 0) continue;
                var o = v.Objects[oi];
                if (!o.Present || o.Carried || oi == v.Held) continue;
                int id = AddCache(v, w, 2, o.X, o.Y, "", false, true);
                if (id < 0) continue;
                WildWeb.ThingToCache(v, w, wt, id);
                o.Present = false; o.Ttl = -1;
                o.Vx = 0; o.Vy = 0;
                w.Wild.RemoveAt(i);
            }
            // Memories of caches older than 300 eco rounds fade. Each has a one-in-60 chance per
            // round per resident, but a resident's own larder is never forgotten.
            for (int m = 0; m < v.Residents.Count; m++)
            {
                var r = v.Residents[m];
                var lf = r == null ? null : r.Wilds;
                if (lf == null || lf.CacheIds.Count == 0 || !r.Alive) continue;
                for (int p = lf.CacheIds.Count - 1; p >= 0; p--)
                {
                    var c = CacheById(w, lf.CacheIds[p]);
                    // Ids of caches that no longer exist are dropped silently, without counting as
                    // forgotten.
                    if (c == null) { lf.CacheIds.RemoveAt(p); continue; }
                    if (c.Larder && c.By == r.GenomeSeed) continue;
                    // Ticks divided by 9 give eco rounds, since an eco round runs every ninth
                    // tick. A cache made 2700 ticks ago is 300 rounds old.
                    if ((v.Tick - c.Tick) / 9L >= 300L && HS(v, r, c.Id * 7L + w.Eco, 3854L) % 60u == 0u)
                    {
                        lf.CacheIds.RemoveAt(p);
                        lf.Forgot += 1;
                    }
                }
            }
            // Walks backwards because RemoveCache removes from the list being walked.
            for (int i = w.Caches.Count - 1; i >= 0; i--)
            {
                var c = w.Caches[i];
                // A cache any living resident still remembers never rots or sprouts.
                if (Remembered(v, w, c)) continue;
                long age = (v.Tick - c.Tick) / 9L;
                // Planted caches ripen after 250 eco rounds and others after 500.
                int ripe = c.Planted ? 250 : 500;
                if (age < ripe) continue;
                int cell = CellOf(c.X, c.Y, 16);
                // Kind 0 never sprouts and anything reaching 900 rounds rots away; without a web
                // that adds 18 to the soil.
                if (c.Kind == 0 || age >= 900L)
                {
                    if (w.Web != null) WildWeb.CacheRot(w, c);
                    else w.Soil[cell] = (byte)Sat(w.Soil[cell] + 18);
                    RemoveCache(v, w, i);
                    continue;
                }
                // A kind with no sprout family is removed once ripe.
                int fam = SproutFam(v, c);
                if (fam < 0)
                {
                    if (w.Web != null) WildWeb.CacheRot(w, c);
                    RemoveCache(v, w, i);
                    continue;
                }
                // Sprouting needs moisture from the weather, a pond reach above 40, or a puddle
                // within 3 units, plus at least 30 soil. Otherwise the cache waits another round.
                bool wet = now.Wet > 0 || PondReachWater(v, w, c.X, c.Y) > 40 || PuddleNear(v, w, c.X, c.Y, 3.0);
                if (!wet || w.Soil[cell] < 30 || w.Flora.Count >= WildsTune.MaxFlora(v)
                    || NearFlora(v, w, c.X, c.Y, 2.2) || !World2D.IsOpen(v.Grid, c.X, c.Y)) continue;
                if (w.Pond != null && InWater(v, w.Pond, c.X, c.Y, 0.8)) continue;
                // A vivarium walkway or a claimed home spot also keeps the cache waiting.
                if (!RoomToGrow(v, w, c.X, c.Y, fam) || Hearth.Claimed(v, c.X, c.Y, 0.5)) continue;
                // The sprout's life of 3600 to 7199 rounds is keyed on the cache id.
                uint h = H(v, 1456u, (uint)c.Id);
                int life = 3600 + (int)(h % 3600u);
                var sprout = new Flora { Id = w.NextId++, Fam = fam, Stage = 1, Grow = 0, Water = 160, Hp = 255,
                    Life = life, X = c.X, Y = c.Y, Born = v.Tick, By = c.By ?? "" };
                w.Flora.Add(sprout);
                if (w.Web != null) WildWeb.Sprouted(v, w, sprout, c);
                w.Sprouts += 1;
                // The cache becomes the sprout and is removed; the sprout keeps the cache's By.
                RemoveCache(v, w, i);
            }
        }
        /// <summary>A vivarium below its flora floor lets rich, wet soil sprout on its own.</summary>
        private static void SeedBank(ValeShared v, WildsState w, WeatherNow now)
        {
            // NorvanorSeedBelow is a percentage of the flora cap.
            int floor = WildsTune.MaxFlora(v) * WildsTune.NorvanorSeedBelow / 100;
            // Nothing happens at or above the floor. For example, a cap of 60 and
            // NorvanorSeedBelow of 50 give a floor of 30.
            if (w.Flora.Count >= floor) return;
            const int N = 16;
            // Scans cells in row-major order and stops as soon as the floor is reached, so early
            // cells get first chance.
            for (int gy = 0; gy < N && w.Flora.Count < floor; gy++)
                for (int gx = 0; gx < N && w.Flora.Count < floor; gx++)
                {
                    int cell = gy * N + gx;
                    if (w.Soil[cell] < 30) continue;
                    // Each cell with soil of 30 or more sprouts with odds of one in
                    // NorvanorSeedOdds per eco round.
                    uint h = H(v, (uint)(24301 ^ cell), (uint)w.Eco);
                    if (h % (uint)WildsTune.NorvanorSeedOdds != 0u) continue;
                    uint g = Rng.Fmix32(h);
                    // The spot falls in the inner 80% of the cell, so two sprouts never sit on a
                    // shared edge.
                    double x = (gx + 0.1 + 0.8 * U01(g)) / N;
                    double y = (gy + 0.1 + 0.8 * U01(Rng.Fmix32(g ^ 1540483477u))) / N;
                    if (!World2D.IsOpen(v.Grid, x, y)) continue;
                    if (w.Pond != null && InWater(v, w.Pond, x, y, 0.8)) continue;
                    bool wet = now.Wet > 0 || PondReachWater(v, w, x, y) > 40 || PuddleNear(v, w, x, y, 3.0);
                    if (!wet || NearFlora(v, w, x, y, 2.2) || Hearth.Claimed(v, x, y, 0.5)) continue;
                    // The family comes from the vivarium weights, using higher hash bits than
                    // those that placed the spot.
                    int fam = PickW(WildsTune.NorvanorFamW, g >> 5);
                    if (!RoomToGrow(v, w, x, y, fam)) continue;
                    int life = 3600 + (int)(Rng.Fmix32(g ^ 2654435769u) % 3600u);
                    var sprout = new Flora { Id = w.NextId++, Fam = fam, Stage = 1, Grow = 0, Water = 160, Hp = 255,
                        Life = life, X = x, Y = y, Born = v.Tick, By = "" };
                    w.Flora.Add(sprout);
                    if (w.Web != null) WildWeb.Sprouted(v, w, sprout, null);
                    w.Sprouts += 1;
                }
        }
        /// <summary>An eaten fruit may leave a planted seed near the eater.</summary>
        internal static void PassSeed(ValeShared v, Sim eater, WorldObject o)
        {
            // Does nothing without wilds, after a fault, or without an eater and fruit.
            var w = v == null ? null : v.Wilds;
            if (w == null || w.Disabled || o == null || eater == null || eater.World == null) return;
            if (w.Web != null) WildWeb.Meal(v, eater, o);
            // Only kinds 0 and 10 can pass a seed, with odds of one in NorvanorPassOdds keyed on
            // the object id.
            if (o.Kind != 0 && o.Kind != 10) return;
            uint h = H(v, 24288u, (uint)o.Id);
            if (h % (uint)WildsTune.NorvanorPassOdds != 0u) return;
            uint g = Rng.Fmix32(h);
            int d = (int)g & 15;
            double r = (2.0 + U01(Rng.Fmix32(g ^ 668265261u)) * 4.0) / v.Span;
            // The seed lands 2 to 6 units from the eater as a planted, unowned kind-10 cache, so
            // it sprouts once ripe.
            int id = AddCache(v, w, 10, eater.World.X + Weather.DirX(d) * r, eater.World.Y + Weather.DirY(d) * r, "", false, true);
            WildWeb.PassedSeed(v, o, id);
        }
        private static int SproutFam(ValeShared v, CacheSpot c)
        {
            // Kind 2 sprouts as family 3 or 0, by one hash bit of the cache id.
            switch (c.Kind)
            {
                case 2: return (H(v, 1457u, (uint)c.Id) & 1u) != 0u ? 3 : 0;
                case 10: return 1;
                case 5: return 2;
                case 8: return 3;
                default: return -1;
            }
        }

        /// <summary>The pond's fill fraction: 0.45 + 0.55 * level/1000, level clamped to 0..1000.</summary>
        public static double WaterFrac(PondState p)
        {
            // Level 620, the founding level, gives 0.45 + 0.55 * 0.62 = 0.791; an empty pond still
            // fills 45% of its radii.
            int lv = p.Level < 0 ? 0 : (p.Level > 1000 ? 1000 : p.Level);
            return 0.45 + 0.55 * lv / 1000.0;
        }
        /// <summary>The pond's deep, unwalkable heart in units, floored to a quarter; 0 when there is none.</summary>
        public static double DeepR(ValeShared v, PondState p)
        {
            if (p == null) return 0.0;
            // Uses the smaller radius in units, minus 1.1 and one buddy radius. For example, 4.37
            // floors to 4.25; zero or below means no deep part.
            double r = Math.Min(p.Rx, p.Ry) * v.Span * WaterFrac(p) - 1.1 - World2DFoot.BuddyROf(v);
            if (!(r > 0.0)) return 0.0;
            return Math.Floor(r * 4.0) / 4.0;
        }
        public static bool InWater(ValeShared v, PondState p, double x, double y, double extra)
        {
            // The pond is an ellipse whose radii shrink with the fill; extra is added in units
            // after dividing by Span.
            if (p == null) return false;
            double frac = WaterFrac(p);
            double rx = p.Rx * frac + extra / v.Span;
            double ry = p.Ry * frac + extra / v.Span;
            // A degenerate ellipse contains nothing.
            if (!(rx > 0.0) || !(ry > 0.0)) return false;
            double dx = (x - p.X) / rx;
            double dy = (y - p.Y) / ry;
            return dx * dx + dy * dy <= 1.0;
        }
        /// <summary>What the ground gives under a point: 0 standing on dry land, 1 in the pond, 2 in a puddle.</summary>
        internal static int WadeAt(ValeShared v, WildsState w, double x, double y)
        {
            // Terrain from Ground, when present, decides wading on its own.
            if (v.Ground != null) return Ground.WadeAt(v, x, y);
            if (w.Pond != null && InWater(v, w.Pond, x, y, 0d)) return 1;
            for (int i = 0; i < w.Puddles.Count; i++)
            {
                var p = w.Puddles[i];
                // A puddle's wading radius grows with its water: 1 unit at 255, about 0.58 units
                // at 40.
                if (p.Water >= 40 && DistU(v, x, y, p.X, p.Y) <= 1.0 * (0.5 + 0.5 * p.Water / 255.0)) return 2;
            }
            return 0;
        }

        /// <summary>Place the pond at an authored hint [x, y, r], shrunk to stay clear of walls, discs,
        /// structures and avoid-discs. False when the hint does not fit a pond.</summary>
        private static bool PondAtHint(ValeShared v, WildsState w, IList<double[]> avoid, double[] hint)
        {
            // The hint must hold three finite numbers: x, y and radius.
            if (hint == null || hint.Length < 3 || !Js.IsFinite(hint[0])
                || !Js.IsFinite(hint[1]) || !Js.IsFinite(hint[2])) return false;
            const int GRID = 64;
            byte[] grid = v.Grid;
            double span = v.Span;
            double cell = span / GRID;
            double cx = Js.Clamp01(hint[0]), cy = Js.Clamp01(hint[1]);
            // The radius is capped at 14 units; a hint under 3 units is refused.
            double rMax = Math.Min(hint[2], 14.0);
            if (rMax < 3.0) return false;
            // Starts from the distance to a 0.02 margin at the nearest edge, in units.
            double free = Math.Min(Math.Min(cx - 0.02, 0.98 - cx), Math.Min(cy - 0.02, 0.98 - cy)) * span;
            if (grid != null && grid.Length == GRID * GRID)
            {
                int gr = World2D.Idx(cy, GRID), gcx = World2D.Idx(cx, GRID);
                // Checks grid cells out to the radius plus 1 unit around the hint.
                int reach = (int)Math.Ceiling((rMax + 1.0) / cell) + 1;
                for (int gy = Math.Max(0, gr - reach); gy <= Math.Min(GRID - 1, gr + reach); gy++)
                    for (int gx = Math.Max(0, gcx - reach); gx <= Math.Min(GRID - 1, gcx + reach); gx++)
                        if (grid[gy * GRID + gx] != 0)
                        {
                            // Each blocked cell counts from its near side, half a cell less than
                            // its centre.
                            double dt = DistU(v, cx, cy, (gx + 0.5) / GRID, (gy + 0.5) / GRID) - cell * 0.5;
                            if (dt < free) free = dt;
                        }
            }
            {
                // Every footprint disc can narrow the free space.
                int discs = World2DFoot.Count(v);
                for (int s = 0; s < discs; s++)
                {
                    double dx, dy, dAux, dr; int dsrc;
                    World2DFoot.Disc(v, s, out dx, out dy, out dAux, out dr, out dsrc);
                    double dt = DistU(v, cx, cy, dx, dy) - dr;
                    if (dt < free) free = dt;
                }
            }
            if (v.Structures != null)
                for (int i = 0; i < v.Structures.Count; i++)
                {
                    var st = v.Structures[i];
                    var bp = World2DBuild.Of(st.Bp);
                    // Structures without a blueprint are treated as 3 units wide.
                    double dt = DistU(v, cx, cy, st.X, st.Y) - (bp == null ? 3.0 : bp.R);
                    if (dt < free) free = dt;
                }
            if (avoid != null)
                for (int i = 0; i < avoid.Count; i++)
                {
                    var d = avoid[i]; if (d == null || d.Length < 3 || !Js.IsFinite(d[0])
                        || !Js.IsFinite(d[1]) || !Js.IsFinite(d[2])) continue;
                    // Avoid-discs count 1.5 units smaller than authored, but never under 1 unit.
                    double dt = DistU(v, cx, cy, d[0], d[1]) - Math.Max(1.0, d[2] - 1.5);
                    if (dt < free) free = dt;
                }
            // The radius leaves 1 unit of clearance and must still reach 3 units.
            double rr = Math.Min(rMax, free - 1.0);
            if (rr < 3.0) return false;
            double xr = rr / span;
            // The second radius is 82% to 100% of the first, by a fixed world hash, so the pond is
            // a slight ellipse.
            double yr = xr * (0.82 + 0.18 * U01(H(v, 2318u, 0u)));
            // Founded at level 620, with the shore mark set to match.
            w.Pond = new PondState { X = cx, Y = cy, Rx = xr, Ry = yr, Level = 620 };
            w.ShoreLevel = 620;
            return true;
        }

        /// <summary>
        /// Search every other cell of the 64-grid for the widest clear spot (capped at 6u) and put the
        /// pond there; ties go to the spot nearest the centre, then to the lower hash. No pond when nothing
        /// clears 3u. DiagPond records the clearest spot seen.
        /// </summary>
        private static void FoundPond(ValeShared v, WildsState w, IList<double[]> avoid)
        {
            // The diagnostic buffer is cleared so it reflects only this search.
            for (int i = 0; i < DiagPond.Length; i++) DiagPond[i] = 0.0;
            const int GRID = 64;
            byte[] grid = v.Grid;
            double span = v.Span;
            double cell = span / GRID;
            // The grid search reaches 7 units, enough to measure a pond capped at 6 units plus
            // clearance.
            int reach = (int)Math.Ceiling(7.0 / cell) + 1;
            double bestR = -1.0, bestD = 1e9;
            uint bestH = 0u;
            double bestX = 0.0, bestY = 0.0;
            int discs = World2DFoot.Count(v);
            bool hasGrid = grid != null && grid.Length == GRID * GRID;
            // Checks every second cell and skips the two outer rings.
            for (int gy = 2; gy < GRID - 2; gy += 2)
                for (int gx = 2; gx < GRID - 2; gx += 2)
                {
                    if (hasGrid && grid[gy * GRID + gx] != 0) continue;
                    double cx = (gx + 0.5) / GRID, cy = (gy + 0.5) / GRID;
                    double free = Math.Min(Math.Min(cx - 0.02, 0.98 - cx), Math.Min(cy - 0.02, 0.98 - cy)) * span;
                    // Spots that cannot clear 3 units even before walls are checked are dropped
                    // early.
                    if (free - 1.0 < 3.0) continue;
                    if (hasGrid)
                        for (int y = Math.Max(0, gy - reach); y <= Math.Min(GRID - 1, gy + reach) && free - 1.0 >= 3.0; y++)
                            for (int x = Math.Max(0, gx - reach); x <= Math.Min(GRID - 1, gx + reach); x++)
                                if (grid[y * GRID + x] != 0)
                                {
                                    double dt = DistU(v, cx, cy, (x + 0.5) / GRID, (y + 0.5) / GRID) - cell * 0.5;
                                    if (dt < free) free = dt;
                                }
                    if (free - 1.0 < 3.0) continue;
                    for (int s = 0; s < discs; s++)
                    {
                        double dx, dy, dAux, dr; int dsrc;
                        World2DFoot.Disc(v, s, out dx, out dy, out dAux, out dr, out dsrc);
                        double dt = DistU(v, cx, cy, dx, dy) - dr;
                        if (dt < free) free = dt;
                    }
                    if (v.Structures != null)
                        for (int i = 0; i < v.Structures.Count; i++)
                        {
                            var st = v.Structures[i];
                            var bp = World2DBuild.Of(st.Bp);
                            double dt = DistU(v, cx, cy, st.X, st.Y) - (bp != null ? bp.R : 3.0);
                            if (dt < free) free = dt;
                        }
                    if (avoid != null)
                        for (int i = 0; i < avoid.Count; i++)
                        {
                            var d = avoid[i];
                            if (d == null || d.Length < 3 || !Js.IsFinite(d[0]) || !Js.IsFinite(d[1]) || !Js.IsFinite(d[2])) continue;
                            double dt = DistU(v, cx, cy, d[0], d[1]) - Math.Max(1.0, d[2] - 1.5);
                            if (dt < free) free = dt;
                        }
                    // Radius is clearance minus 1 unit, capped at 6.
                    double r = Math.Min(6.0, free - 1.0);
                    // The clearest spot is recorded even when too small for a pond, so the
                    // diagnostic shows why none was made.
                    if (free > DiagPond[0]) { DiagPond[0] = free; DiagPond[1] = cx; DiagPond[2] = cy; }
                    if (r < 3.0) continue;
                    double dc = DistU(v, cx, cy, 0.5, 0.5);
                    uint h = H(v, 2317u, (uint)(gy * GRID + gx));
                    // Wider beats narrower, then nearer the centre, then the lower hash; the order
                    // of the loops does not affect the result.
                    if (r > bestR || (r == bestR && (dc < bestD || (dc == bestD && h < bestH))))
                    {
                        bestR = r; bestH = h; bestD = dc; bestX = cx; bestY = cy;
                    }
                }
            // No spot cleared 3 units, so the world has no pond.
            if (bestR < 3.0) { w.Pond = null; return; }
            double xr = bestR / span;
            double yr = xr * (0.82 + 0.18 * U01(H(v, 2318u, 0u)));
            w.Pond = new PondState { X = bestX, Y = bestY, Rx = xr, Ry = yr, Level = 620 };
            w.ShoreLevel = 620;
        }
        private static void PondRound(ValeShared v, WildsState w, WeatherNow now)
        {
            // Sunny needs daylight (Light 40 or more) and weather kind 0 or 7.
            bool sunny = !(w.Light < 40) && (now.Kind == 0 || now.Kind == 7);
            var pd = w.Pond;
            if (pd != null)
            {
                // Weather Wet of 255 adds 8 level a round; Wet below 32 adds none.
                int gain = now.Wet * 8 / 255;
                // Kind 7 loses 2, other sunny rounds lose 1, and other rounds lose 1 every third
                // eco round. The level stays within 120..1000.
                int loss = now.Kind == 7 ? 2 : sunny ? 1 : (w.Eco % 3L == 0L ? 1 : 0);
                pd.Level = Clamp(pd.Level + gain - loss, 120, 1000);
                // The shore mark drops by at most 2 a round but never below the level, so a rising
                // pond pushes it up at once.
                w.ShoreLevel = Math.Max(pd.Level, w.ShoreLevel - 2);
            }
            bool raining = now.Kind == 3 || now.Kind == 4;
            for (int i = w.Puddles.Count - 1; i >= 0; i--)
            {
                var p = w.Puddles[i];
                // Rain adds 12 up to 255. Otherwise a puddle loses 2, or 6 when sunny, and is
                // removed at 0.
                p.Water = raining ? Math.Min(255, p.Water + 12) : p.Water - 2 * (sunny ? 3 : 1);
                if (p.Water <= 0) w.Puddles.RemoveAt(i);
            }
            // While raining with fewer than 8 puddles, one eco round in six tries up to 8 hashed
            // spots for a new puddle.
            if (raining && w.Puddles.Count < 8 && H(v, 2465u, (uint)w.Eco) % 6u == 0u)
            {
                for (int k = 0; k < 8; k++)
                {
                    uint h = H(v, 2466u, (uint)(w.Eco * 8L + k));
                    double x = 0.08 + U01(h) * 0.84;
                    double y = 0.08 + U01(Rng.Fmix32(h)) * 0.84;
                    if (!World2D.IsOpen(v.Grid, x, y)) continue;
                    if (pd != null && InWater(v, pd, x, y, 1.5)) continue;
                    if (World2DFoot.InsideAny(v, x, y)) continue;
                    bool near = false;
                    for (int m = 0; m < w.Puddles.Count; m++)
                        if (DistU(v, x, y, w.Puddles[m].X, w.Puddles[m].Y) < 3.0) { near = true; break; }
                    // The first spot on open ground, 1.5 units out of the pond, outside
                    // footprints, 3 units from other puddles and 1 unit from flora gets a puddle
                    // holding 220; the method then returns.
                    if (!near && !NearFlora(v, w, x, y, 1.0))
                    {
                        w.Puddles.Add(new Puddle { X = x, Y = y, Water = 220 });
                        return;
                    }
                }
            }
        }
        internal static bool NearFlora(ValeShared v, WildsState w, double x, double y, double u)
        {
            // True only for a plant strictly closer than u.
            for (int i = 0; i < w.Flora.Count; i++)
                if (DistU(v, x, y, w.Flora[i].X, w.Flora[i].Y) < u) return true;
            return false;
        }
        /// <summary>The pond's deep heart and every standing plant as footprint discs.</summary>
        internal static void FootDiscs(ValeShared v, FootLayer f)
        {
            var w = v.Wilds;
            if (w == null) return;
            // When Ground is present, it supplies water footprints and the pond gets no disc.
            if (w.Pond != null && v.Ground == null)
            {
                double r = DeepR(v, w.Pond);
                if (r > 0.0) World2DFoot.AddDisc(f, w.Pond.X, w.Pond.Y, r, POND_SRC);
            }
            for (int i = 0; i < w.Flora.Count; i++)
            {
                double r = FloraR(w.Flora[i]);
                // Seedlings (stage 1) have radius 0 and add no disc.
                if (r > 0.0) World2DFoot.AddDisc(f, w.Flora[i].X, w.Flora[i].Y, r, FLORA_SRC - i);
            }
        }
        public static double FloraR(Flora fl)
        {
            // Stage 2 uses the growing footprint and stages 3 to 5 the grown one.
            if (fl.Stage < 2 || fl.Fam < 0 || fl.Fam >= 4) return 0.0;
            return fl.Stage == 2 ? WildsTune.FOOT_GROWING[fl.Fam] : WildsTune.FOOT_GROWN[fl.Fam];
        }
        internal static string FootWhat(ValeShared v, int src)
        {
            if (src == POND_SRC) return "the pond";
            // Reverses FLORA_SRC - i. A stale index falls back to a generic name.
            int i = FLORA_SRC - src;
            var w = v.Wilds;
            if (w != null && i >= 0 && i < w.Flora.Count) return "a " + FloraFam.NAMES[w.Flora[i].Fam];
            return "a plant";
        }

        /// <summary>A hash of the world seed and two keys.</summary>
        public static uint H(ValeShared v, uint a, uint b)
        {
            var w = v.Wilds;
            uint seed;
            // The seed is computed once and cached in the wilds. Without wilds it is recomputed on
            // each call.
            if (w != null && w.BaseSet) seed = w.Base;
            else
            {
                seed = Rng.SeedInt(v.Seed ?? "", 56);
                if (w != null) { w.Base = seed; w.BaseSet = true; }
            }
            // Mixes a and b, folds in the world seed and mixes again, so equal keys give equal
            // values on every replica.
            return Rng.Fmix32(seed ^ 1812937365u ^ Rng.Fmix32(a * 2654435761u + b));
        }
        public static uint H(ValeShared v, long a, long b)
        {
            // Long keys are truncated to their low 32 bits.
            return H(v, (uint)a, (uint)b);
        }
        /// <summary>A hash of the world seed, the buddy's genome seed and two keys.</summary>
        internal static uint HS(ValeShared v, Sim sim, long a, long b)
        {
            // Folds each character of the genome seed into g with xor and multiply, then xors g
            // into the first key so each resident draws its own numbers.
            uint g = 2166136261u;
            string gs = sim == null ? null : sim.GenomeSeed;
            if (gs != null)
                for (int i = 0; i < gs.Length; i++) { g ^= gs[i]; g *= 16777619u; }
            return H(v, (uint)a ^ g, (uint)b);
        }
        internal static double U01(uint h)
        {
            // Keeps the top 24 bits of h and scales them into a fraction below 1.
            return (h >> 8) * 5.960464477539063e-08;
        }
        public static bool Has(ValeShared v) { return v != null && v.Wilds != null; }
        /// <summary>
        /// Without wilds, light reads 221, the level that FloraRound treats as full light; below 40
        /// counts as night.
        /// </summary>
        public static int Light(ValeShared v) { return v == null || v.Wilds == null ? 221 : v.Wilds.Light; }
        public static bool Night(ValeShared v) { return Light(v) < 40; }
        internal static WeatherNow Now(ValeShared v, WildsState w)
        {
            // Weather is looked up once per tick and cached; EcoRound forces a fresh lookup by
            // setting NowTick to -1.
            if (w.NowTick != v.Tick)
            {
                w.Now = Weather.At(v, v.Tick);
                w.NowTick = v.Tick;
            }
            return w.Now;
        }
        internal static WildsLife LifeOf(Sim sim)
        {
            // A resident's wild state is created on first use, so callers never see null.
            return sim.Wilds ?? (sim.Wilds = new WildsLife());
        }
        internal static bool Up(ValeShared v, Sim r)
        {
            // Up means alive, in this world, not carried, awake and not faulted.
            return r != null && r.Alive && r.World != null && r.World.Shared == v && !r.World.Carried
                && !Mind.IsAsleep(r) && !v.IsFaulted(r);
        }
        internal static void First(Sim sim, WildsLife L, int bit, string note)
        {
            // Each milestone bit is logged only once per resident.
            if ((L.Firsts & bit) != 0) return;
            L.Firsts |= bit;
            WorldStep.LogLife(sim, "milestone", note);
        }
        private static int Clamp(int x, int lo, int hi) { return x < lo ? lo : x > hi ? hi : x; }
        /// <summary>
        /// Clamps to the 0..255 range of the byte grids.
        /// </summary>
        internal static int Sat(int x) { return x < 0 ? 0 : x > 255 ? 255 : x; }
        internal static double DistU(ValeShared v, double x0, double y0, double x1, double y1)
        {
            return World2D.DistU(v.Span, x0, y0, x1, y1);
        }
        internal static int CellOf(double x, double y, int n)
        {
            // Row-major cell index on an n by n grid.
            return World2D.Idx(y, n) * n + World2D.Idx(x, n);
        }

        public static bool Ensure(ValeShared v, int theme, IList<double[]> avoid)
        {
            return Ensure(v, theme, avoid, null);
        }
        /// <summary>Found the wilds once for a world. False when there is no world or it is already wilded.</summary>
        public static bool Ensure(ValeShared v, int theme, IList<double[]> avoid, double[] pondHint)
        {
            // Wilds are made once; later calls return false and leave the existing state alone. A
            // theme outside 0..4 becomes 0.
            if (v == null || v.Wilds != null) return false;
            Found(v, theme < 0 || theme > 4 ? 0 : theme, avoid, pondHint);
            return true;
        }
        public static bool Ensure(ValeShared v, int theme)
        {
            return Ensure(v, theme, null);
        }
        private static void Found(ValeShared v, int theme, IList<double[]> avoid, double[] pondHint)
        {
            // The state is attached to the world before anything is founded, because H and the
            // placement helpers read v.Wilds.
            var w = new WildsState { Born = v.Tick, Theme = theme };
            v.Wilds = w;
            w.Base = Rng.SeedInt(v.Seed ?? "", 56);
            w.BaseSet = true;
            // Each soil cell starts at 40 to 80, by hash of the cell index.
            for (int i = 0; i < 16 * 16; i++) w.Soil[i] = (byte)(40u + H(v, 1281u, (uint)i) % 41u);
            // Footprints are rebuilt before the pond is placed, so the pond search sees current
            // discs.
            World2DFoot.Rebuild(v);
            // Ground's own water pools win; otherwise an authored hint is tried, then the grid
            // search.
            if (v.Ground != null && Ground.WaterPoolCount(v) > 0) Ground.Mirror(v, w);
            else if (!PondAtHint(v, w, avoid, pondHint)) FoundPond(v, w, avoid);
            // Rebuilt again so the pond's deep disc is in place before flora are spaced.
            World2DFoot.Rebuild(v);
            FoundFlora(v, w, avoid);
            w.EcoTick = v.Tick;
            w.Spell = Weather.At(v, v.Tick).SpellIndex;
            // Settles footprints at the end of founding.
            World2DFoot.Settle(v, false);
        }
        internal static bool FoundOk(ValeShared v, IList<double[]> avoid, double x, double y, double pad, double margin)
        {
            // Rejects spots within margin of an edge, blocked spots, and spots within an
            // avoid-disc's radius plus pad.
            if (x < margin || x > 1.0 - margin || y < margin || y > 1.0 - margin) return false;
            if (!World2DFoot.OpenFor(v, x, y)) return false;
            if (avoid != null)
                for (int i = 0; i < avoid.Count; i++)
                {
                    var d = avoid[i];
                    if (d != null && d.Length >= 3 && Js.IsFinite(d[0]) && Js.IsFinite(d[1]) && Js.IsFinite(d[2])
                        && DistU(v, x, y, d[0], d[1]) < d[2] + pad) return false;
                }
            return true;
        }

        /// <summary>
        /// The per-step entry: every tick for the buddies, an eco round every ninth tick. A fault
        /// disables the wilds for the session instead of stopping the world.
        /// </summary>
        public static void Step(ValeShared v)
        {
            // Nothing runs without wilds or after a fault.
            var w = v == null ? null : v.Wilds;
            if (w == null || w.Disabled) return;
            try
            {
                StepTick(v, w);
                WildWeb.Tick(v, w);
                // Eco rounds run on ticks 0, 9, 18 and so on, after the per-tick work of the same
                // tick.
                if (v.Tick % 9L == 0L) EcoRound(v, w);
            }
            catch (Exception ex)
            {
                // Any exception disables the wilds for the session and is reported through
                // FaultWilds; the rest of the world keeps stepping.
                w.Disabled = true;
                v.FaultWilds(ex);
            }
        }
        private static void StepTick(ValeShared v, WildsState w)
        {
            // One weather reading serves every resident in this tick.
            WeatherNow now = Now(v, w);
            bool night = w.Light < 40;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var r = v.Residents[i];
                // Only living, 2D residents of this shared world that are not faulted are stepped.
                if (r == null || !r.Alive || r.World == null || r.World.Dim != 2 || r.World.Shared != v || v.IsFaulted(r)) continue;
                var L = LifeOf(r);
                var w0 = r.World;
                bool carried = w0.Carried;
                bool asleep = Mind.IsAsleep(r);
                double x = w0.X, y = w0.Y;
                bool sheltered = ShelterAt(v, x, y);
                // A carried resident never wades.
                int wade = carried ? 0 : WadeAt(v, w, x, y);
                int wetBefore = L.Wet;
                // The pond adds 6 wet and 3 mud, a puddle 4 and 5. Rain in the open adds (3 * Wet
                // + 127) / 255, so Wet 255 adds 3 and Wet 50 adds 1. Otherwise wetness dries by 3
                // in kind 7 or sunny daytime, else by 1.
                if (wade == 1) { L.Wet = Sat(L.Wet + 6); L.Mud = Sat(L.Mud + 3); }
                else if (wade == 2) { L.Wet = Sat(L.Wet + 4); L.Mud = Sat(L.Mud + 5); }
                else if (!sheltered && now.Wet > 0 && now.Kind != 6 && now.Kind != 5)
                    L.Wet = Sat(L.Wet + (3 * now.Wet + 127) / 255);
                else L.Wet = Sat(L.Wet - (now.Kind == 7 || (now.Kind == 0 && !night) ? 3 : 1));
                // Mud dries by 1 per tick on dry ground.
                if (wade == 0) L.Mud = Sat(L.Mud - 1);
                // Snow builds by 2 in the open during kind 6 and melts by 2 otherwise.
                if (!sheltered && now.Kind == 6) L.Snow = Sat(L.Snow + 2);
                else L.Snow = Sat(L.Snow - 2);
                L.Pollen = Sat(L.Pollen - 1);
                if (!carried) Brush(v, w, r, L, x, y);
                // Once wetness starts falling while still at 110 or more, a free, awake resident
                // starts act 6, which sheds 70 wet when it finishes.
                if (!carried && !asleep && L.Wet >= 110 && L.Wet < wetBefore && wetBefore >= 110 && !WildsAct.Owned(L.Act)
                    && !World2DPlay.InBout(r) && r.Soc.CarryIdx < 0)
                    StartAct(v, r, L, 6, -1, -1, x, y);
                if (!carried && !asleep)
                {
                    // Wear is tracked on a 32x32 grid. Each move into a new cell adds 6 wear
                    // there, capped at 255.
                    int cell = CellOf(x, y, 32);
                    if (cell != L.Cell)
                    {
                        // The first cell a resident is seen in adds no wear, since L.Cell starts
                        // below zero.
                        if (L.Cell >= 0)
                        {
                            int wear = w.Wear[cell] + 6;
                            w.Wear[cell] = (byte)(wear > 255 ? 255 : wear);
                            w.MarksStamp += 1;
                        }
                        L.Cell = cell;
                    }
                }
                if (!carried) Trample(v, w, x, y);
                // A hooked burr falls off one tick in 90 and becomes an unowned cache of the
                // burr's kind.
                if (L.Burr >= 0 && !carried && HS(v, r, v.Tick, 177L) % 90u == 0u)
                {
                    AddCache(v, w, L.Burr, x, y, "", false, false);
                    L.Burr = -1;
                }
                Critters.PerchTick(v, w, r, x, y);
                // An owned act ends early when the resident is carried, falls asleep, or chemical
                // 19 reaches 110.
                if (WildsAct.Owned(L.Act) && (carried || asleep || r.Chem[19] >= 110.0)) AbortAct(v, r, L);
            }
            Critters.StartleTick(v, w);
        }
        private static void EcoRound(ValeShared v, WildsState w)
        {
            // The spell index changes when the weather enters a new spell.
            WeatherNow now = Now(v, w);
            if (w.Spell != now.SpellIndex)
            {
                // Reads the weather one tick before the new spell began. Rain ending triggers
                // RainEnded, but not on the first spell seen, when Spell is still below zero.
                WeatherNow before = Weather.At(v, now.SpellStart - 1L);
                if (w.Spell >= 0L && (before.Kind == 3 || before.Kind == 4)) RainEnded(v, w);
                w.Spell = now.SpellIndex;
            }
            // A bitmask of weather kinds seen so far.
            w.SpellsSeen |= 1 << now.Kind;
            // With Ground, water comes from the terrain and Craft gets its eco round; otherwise
            // the pond and puddles move.
            if (v.Ground != null)
            {
                Ground.WaterRound(v, w, now);
                if (v.Craft != null && !v.Craft.Disabled) Craft.EcoRound(v, w, now);
            }
            else PondRound(v, w, now);
            WildWeb.SyncIn(v, w);
            if (w.Web != null)
            {
                // SyncIn can change the web, so the cached weather is discarded and read again.
                w.NowTick = -1L;
                now = Now(v, w);
                WildWeb.EpochTurn(w);
            }
            // Flora grow before seeds sprout, so a new sprout does not also grow in the round it
            // appears; wild rot and soil come after.
            FloraRound(v, w, now);
            SeedRound(v, w, now);
            if (v.Vivarium) SeedBank(v, w, now);
            WildRound(v, w);
            SoilRound(v, w, now);
            WildWeb.Round(v, w, now);
            WildWeb.SyncOut(v, w);
            FindRound(v, w, now);
            w.EcoLight = w.Light;
            w.EcoTick = v.Tick;
            // Eco increases after FindRound, so Critters.Round and MoodRound see the new round
            // number.
            w.Eco += 1L;
            Critters.Round(v, w, now);
            MoodRound(v, w, now);
            w.MarksStamp += 1;
        }

        /// <summary>How far the wilds move the felt temperature at the buddy's spot.</summary>
        public static double TempOffset(Sim sim)
        {
            // Without wilds, the offset is 0.
            var w0 = sim == null ? null : sim.World;
            var v = w0 == null ? null : w0.Shared;
            var w = v == null ? null : v.Wilds;
            if (w == null) return 0.0;
            WeatherNow now = Now(v, w);
            var L = sim.Wilds;
            // Shelter removes the weather's own offset.
            double off = ShelterAt(v, w0.X, w0.Y) ? 0.0 : now.TempOff;
            if (L != null)
            {
                // Each wet point cools by 0.06; wetness 200 is 12 degrees colder.
                off -= L.Wet * 0.06;
                // Act 15 (basking) warms by 6 for 24 rounds after it was labelled.
                if (L.Act == 15 && v.Round - L.ActRound <= 24L) off += 6.0;
            }
            int friends = FriendsBeside(sim, v, 2.6, 2);
            // Up to two friends within 2.6 units each pull the felt temperature 20% of the way
            // toward the body set point.
            if (friends > 0) off += friends * 0.2 * (Immune.SetPoint(sim) - (WorldStep.AmbTempOf(w0.X) + off));
            if (v.Ground != null && (v.Hearth == null || !Hearth.ShelterIn(v, w0.X, w0.Y)))
                off += Ground.AirOff(v, w, now, w0.X, w0.Y, WorldStep.AmbTempOf(w0.X) + off);
            if (v.Hearth != null) off += Hearth.Warmth(sim, v, off);
            if (v.Craft != null)
            {
                double camp = Craft.CampWarmth(sim, v, off);
                if (camp != 0.0) off += camp;
            }
            return off;
        }
        internal static int FriendsBeside(Sim sim, ValeShared v, double u, int max)
        {
            // Counts only residents that are friends, alive, uncarried and within u, stopping at
            // max.
            if (v.Snap == null || sim.Play == null || sim.Play.Friends.Count == 0) return 0;
            var w0 = sim.World;
            int n = 0;
            for (int i = 0; i < v.Snap.Length && i < v.Residents.Count && n < max; i++)
            {
                var nb = v.Snap[i];
                var other = v.Residents[i];
                if (other != null && other != sim && nb != null && nb.Alive && !nb.Carried
                    && !(DistU(v, w0.X, w0.Y, nb.X, nb.Y) > u) && World2DKin.IsFriend(sim, other.GenomeSeed))
                    n++;
            }
            return n;
        }
        public static bool ShelterAt(ValeShared v, double x, double y)
        {
            var w = v == null ? null : v.Wilds;
            if (w == null) return false;
            // Checked in this order: hearth shelter, Ground canopy, a built shelter of stage 3 or
            // more within its radius plus 1.2 units, then a grown family-0 plant within 2.4 units.
            if (v.Hearth != null && Hearth.ShelterIn(v, x, y)) return true;
            if (v.Ground != null && Ground.CanopyAt(v, x, y)) return true;
            if (v.Structures != null)
                for (int i = 0; i < v.Structures.Count; i++)
                {
                    var st = v.Structures[i];
                    if (st.Stage < 3 || st.Bp != "shelter") continue;
                    var bp = World2DBuild.Of(st.Bp);
                    if (bp != null && DistU(v, x, y, st.X, st.Y) <= bp.R + 1.2) return true;
                }
            for (int i = 0; i < w.Flora.Count; i++)
            {
                var fl = w.Flora[i];
                if (fl.Fam == 0 && fl.Stage >= 3 && fl.Stage <= 5 && DistU(v, x, y, fl.X, fl.Y) <= 2.4) return true;
            }
            return false;
        }
        internal static bool NearestShelter(ValeShared v, double x, double y, double maxU, out double sx, out double sy)
        {
            // bd starts at maxU, so only shelter within that range is reported.
            sx = 0.0; sy = 0.0;
            var w = v.Wilds;
            double bd = maxU;
            bool found = false;
            if (v.Ground != null)
                for (int i = 0; i < Ground.GiantCount(v); i++)
                {
                    GiantRead g;
                    if (!Ground.GiantAt(v, i, out g) || g.Float || !(g.Canopy > 0.0) || !GiantKind.InSim(g.Kind)) continue;
                    double ux, uy;
                    if (!World2D.Unit(x - g.X, y - g.Y, out ux, out uy)) { ux = 1.0; uy = 0.0; }
                    // Targets a spot under the canopy, at 60% of the canopy or just outside the
                    // trunk, whichever is nearer, on the side facing the resident.
                    double r = Math.Min(g.Canopy * 0.6, g.R + World2DFoot.BuddyROf(v) + 1.2) / v.Span;
                    double tx = g.X + ux * r, ty = g.Y + uy * r;
                    if (!Ground.CanopyAt(v, tx, ty) || !World2DFoot.OpenFor(v, tx, ty)) continue;
                    double d = DistU(v, x, y, tx, ty);
                    if (d < bd) { bd = d; sx = tx; sy = ty; found = true; }
                }
            if (v.Structures != null)
                for (int i = 0; i < v.Structures.Count; i++)
                {
                    var st = v.Structures[i];
                    if (st.Stage < 3 || st.Bp != "shelter") continue;
                    double d = DistU(v, x, y, st.X, st.Y);
                    if (d < bd) { bd = d; sx = st.X; sy = st.Y; found = true; }
                }
            for (int i = 0; i < w.Flora.Count; i++)
            {
                var fl = w.Flora[i];
                // Family-0 plants at stage 3 or more count as shelter here; their centre is the
                // target.
                if (fl.Fam != 0 || fl.Stage < 3) continue;
                double d = DistU(v, x, y, fl.X, fl.Y);
                if (d < bd) { bd = d; sx = fl.X; sy = fl.Y; found = true; }
            }
            return found;
        }
        private static void MoodRound(ValeShared v, WildsState w, WeatherNow now)
        {
            // Wet of 100 or more counts as rain for the milestone; kind 6 counts as snow.
            bool rain = now.Wet >= 100;
            bool snow = now.Kind == 6;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var r = v.Residents[i];
                if (!Up(v, r)) continue;
                var L = LifeOf(r);
                var w0 = r.World;
                bool sheltered = ShelterAt(v, w0.X, w0.Y);
                if (rain && !sheltered) First(r, L, 8, "felt its first rain");
                if (snow && !sheltered) First(r, L, 16, "saw its first snow");
                Nature nat = Nature.Of(r);
                // Weather the resident's nature loves gives a small stimulus when the resident is
                // in the open, free, not thermally stressed and below 130 on chemicals 16 and 32.
                if (!sheltered && (nat.Loves & (1 << now.Kind)) != 0 && !WildsAct.Owned(L.Act) && r.Soc.CarryIdx < 0
                    && !World2DPlay.InBout(r) && r.ThermStress < 10.0 && r.Chem[16] < 130.0 && r.Chem[32] < 130.0)
                {
                    BiochemStep.FireStim(r, 1, 6.0, 0);
                    // Labels act 16 only when no act is recorded or the last one is over 24 rounds
                    // old.
                    if (L.Act == 0 || v.Round - L.ActRound > 24L) Label(v, L, 16, -1, -1, w0.X, w0.Y);
                }
            }
        }

        /// <summary>Name what the buddy is doing without owning its movement.</summary>
        internal static void Label(ValeShared v, WildsLife L, int act, int s, int i, double x, double y)
        {
            // Records an act for display and for the checks that read it, with ActEnd -1 and no
            // end round.
            L.Act = act; L.ActS = s; L.ActI = i;
            L.ActX = x; L.ActY = y;
            L.ActRound = v.Round;
            L.ActEnd = -1L;
        }
        internal static void StartAct(ValeShared v, Sim r, WildsLife L, int act, int s, int i, double x, double y)
        {
            L.Act = act; L.ActS = s; L.ActI = i;
            L.ActX = x; L.ActY = y;
            L.ActRound = v.Round;
            // Sets an end round from ACT_ROUNDS; Act calls Finish when the round reaches it.
            L.ActEnd = v.Round + WildsTune.ACT_ROUNDS[act];
        }
        internal static void AbortAct(ValeShared v, Sim r, WildsLife L)
        {
            // An interrupted catch (act 10) must release its critter.
            if (L.Act == 10 && L.ActS >= 0) Critters.Release(v, r, L.ActS, L.ActI);
            L.Act = 0;
            L.ActEnd = -1L;
            L.ActS = -1;
            L.ActI = -1;
        }
        private static int Stage(Sim s)
        {
            // Clamps the life stage to 0..7, the range CHASE_ODDS is indexed by.
            int st = s != null ? s.LifeStageIdx : 0;
            return st < 0 ? 0 : st > 7 ? 7 : st;
        }
        private static void Face(World w0, double x, double y)
        {
            double ux, uy;
            // Facing changes only for a nonzero direction; a target on the resident's own spot
            // leaves the heading alone.
            if (World2D.Unit(x - w0.X, y - w0.Y, out ux, out uy))
            {
                w0.Hx = ux; w0.Hy = uy;
                w0.Facing = ux >= 0.0 ? 1 : -1;
            }
        }
        private static bool Ready(Sim sim, out ValeShared v, out WildsState w)
        {
            // Ready requires wilds, no fault, an up resident and no play bout.
            v = sim != null && sim.World != null ? sim.World.Shared : null;
            w = v != null ? v.Wilds : null;
            return w != null && !w.Disabled && Up(v, sim) && !World2DPlay.InBout(sim);
        }

        /// <summary>Run the buddy's owned act for this step; finishes it when its rounds are up.</summary>
        public static bool Act(Sim sim, int action, double sp)
        {
            // Returns true while the wilds own the resident's movement this step.
            var w0 = sim.World;
            var v = w0 == null ? null : w0.Shared;
            var w = v == null ? null : v.Wilds;
            if (w == null) return false;
            var L = sim.Wilds;
            if (L == null || !WildsAct.Owned(L.Act)) return false;
            // After a fault an owned act is cleared without running Finish.
            if (w.Disabled)
            {
                L.Act = 0;
                L.ActEnd = -1L;
                return false;
            }
            // Finish may start a new owned act, as FinishDig does with act 14, so ownership is
            // checked again.
            if (v.Round >= L.ActEnd)
            {
                Finish(v, sim, L);
                return WildsAct.Owned(L.Act);
            }
            Face(w0, L.ActX, L.ActY);
            // Act 4 (pounce) closes in at 1.4 times speed until within 0.6 units.
            if (L.Act == 4 && DistU(v, w0.X, w0.Y, L.ActX, L.ActY) > 0.6)
                World2DStep.Move2D(sim, w0, L.ActX - w0.X, L.ActY - w0.Y, sp * 1.4);
            return true;
        }
        private static void Finish(ValeShared v, Sim sim, WildsLife L)
        {
            int act = L.Act;
            int s = L.ActS;
            int i = L.ActI;
            var w = v.Wilds;
            var w0 = sim.World;
            // The act is cleared before finishing, so a finisher can start a new one without it
            // being wiped afterward.
            L.Act = 0;
            L.ActEnd = -1L;
            switch (act)
            {
                case 1:
                    FinishBury(v, sim, L);
                    break;
                case 17:
                    FinishFake(v, sim, L);
                    break;
                case 2:
                    FinishDig(v, sim, L);
                    break;
                case 4:
                    // A pounce startles its critter away from the resident and starts a 240-round
                    // chase cooldown.
                    if (s >= 0) Critters.Startle(v, w, s, i, L.ActX - w0.X, L.ActY - w0.Y, null, false);
                    L.Pounces += 1;
                    BiochemStep.FireStim(sim, 1, 30.0, 0);
                    L.ChaseCool = v.Round + 240L;
                    break;
                case 10:
                    if (s >= 0) Critters.Release(v, sim, s, i);
                    L.Catches += 1;
                    BiochemStep.FireStim(sim, 1, 30.0, 0);
                    L.ChaseCool = v.Round + 240L;
                    break;
                case 5:
                    L.Splashes += 1;
                    BiochemStep.FireStim(sim, 1, 20.0, 0);
                    First(sim, L, 64, "splashed in the water");
                    break;
                case 6:
                    // Shaking off sheds 70 wetness.
                    L.Wet = Sat(L.Wet - 70);
                    break;
                case 12:
                {
                    // Act 12 (shake) repeats the HarvestShake checks, and also lets the web veto
                    // the drop.
                    int fi = FloraIndex(w, s);
                    if (fi < 0) break;
                    var fl = w.Flora[fi];
                    if (fl.FruitT < WildsTune.FruitEco(v, fl.Fam) / 2) break;
                    int kind = DropKind(v, w, fl, true);
                    if (kind >= 0 && fl.Gen != null && !WildWeb.CanDrop(w, fl, kind)) break;
                    int oi = kind >= 0 && World2DBuild.RoomFor(v) >= 7
                        ? MakeWild(v, w, kind, w0.X + w0.Hx * 0.8 / v.Span, w0.Y + w0.Hy * 0.8 / v.Span, 400)
                        : -1;
                    if (oi >= 0)
                    {
                        if (fl.Gen != null) WildWeb.Dropped(v, w, fl, oi);
                        fl.FruitT = 0;
                        L.Shakes += 1;
                    }
                    break;
                }
                case 13:
                    FinishGive(v, sim, L);
                    break;
            }
            // Target indices are cleared unless a new owned act was started.
            if (!WildsAct.Owned(L.Act))
            {
                L.ActS = -1;
                L.ActI = -1;
            }
        }
        internal static int FloraIndex(WildsState w, int id)
        {
            // Linear scan by flora id.
            for (int i = 0; i < w.Flora.Count; i++) if (w.Flora[i].Id == id) return i;
            return -1;
        }

        /// <summary>
        /// What the wilds give a buddy to go and do: shelter, huddle, dig, shake a plant, fetch a keepsake,
        /// bury, chase a critter, or head for the water. True when it has taken the step.
        /// </summary>
        public static bool Approach(Sim sim, Target tgt, double sp)
        {
            ValeShared v; WildsState w;
            // A resident already carrying something takes no wild errand.
            if (!Ready(sim, out v, out w) || sim.Soc.CarryIdx >= 0) return false;
            var L = LifeOf(sim);
            WeatherNow now = Now(v, w);
            Nature nat = Nature.Of(sim);
            var ch = sim.Chem;
            var w0 = sim.World;
            // Checked in priority order: shelter, huddle, dig, shake, keepsake, bury, critters,
            // pond; the first to act wins.
            if (SeekShelter(v, w, sim, L, now, nat, sp, true)) return true;
            if (SeekHuddle(v, sim, L, now, sp, true)) return true;
            if (ch[16] >= 150.0)
            {
                int ci = DigTarget(v, sim, L);
                if (ci >= 0)
                {
                    var c = w.Caches[ci];
                    // Within this distance digging starts on the cache; otherwise the resident
                    // steers toward it.
                    if (DistU(v, w0.X, w0.Y, c.X, c.Y) <= 3.5636363636363635) StartAct(v, sim, L, 2, c.Id, -1, c.X, c.Y);
                    else World2DStep.SteerToward(sim, w0, c.X, c.Y, sp);
                    return true;
                }
            }
            if (ch[16] >= 150.0 && World2DBuild.RoomFor(v) >= 7)
            {
                int fi = ShakeTarget(v, w, sim, w0);
                if (fi >= 0)
                {
                    var fl = w.Flora[fi];
                    // Shaking starts within the plant's footprint plus one buddy radius plus 0.8
                    // units.
                    if (DistU(v, w0.X, w0.Y, fl.X, fl.Y) <= FloraR(fl) + World2DFoot.BuddyROf(v) + 0.8)
                        StartAct(v, sim, L, 12, fl.Id, -1, fl.X, fl.Y);
                    else World2DStep.SteerToward(sim, w0, fl.X, fl.Y, sp);
                    return true;
                }
            }
            // Keepsakes are sought only while the hand has been seen recently and chemicals 16, 32
            // and 17 are moderate.
            if (HandNear(sim) && ch[16] < 130.0 && ch[32] < 130.0 && ch[17] < 160.0)
            {
                int oi = RareSeen(v, w, sim);
                if (oi >= 0)
                {
                    var o = v.Objects[oi];
                    if (DistU(v, w0.X, w0.Y, o.X, o.Y) <= 4.454545454545454)
                    {
                        if (TryKeepsake(sim, oi)) return true;
                    }
                    else
                    {
                        World2DStep.SteerToward(sim, w0, o.X, o.Y, sp);
                        return true;
                    }
                }
            }
            // Chemical 16 under 125, no bury cooldown, and a coin flip that changes only every 12
            // rounds, so the urge to bury lasts a while.
            if (sim.LifeStageIdx >= 1 && ch[16] < 125.0 && v.Round >= L.BuryCool && HS(v, sim, v.Round / 12L, 3850L) % 2u == 0u)
            {
                // Looks for buryable things up to 8 units away, but only tries to bury once within
                // reach.
                int oi = NearestBuryable(v, w0, 8.0);
                if (oi >= 0)
                {
                    var o = v.Objects[oi];
                    if (DistU(v, w0.X, w0.Y, o.X, o.Y) <= 4.454545454545454)
                    {
                        if (TryBury(sim, oi)) return true;
                    }
                    else
                    {
                        World2DStep.SteerToward(sim, w0, o.X, o.Y, sp);
                        return true;
                    }
                }
            }
            if (CritterEntry(v, w, sim, L, nat, sp)) return true;
            // Pond lovers with chemical 21 at 60 or more head for the water.
            if (nat.LovesPond && w.Pond != null && ch[21] >= 60.0 && ch[16] < 130.0 && ch[32] < 130.0)
            {
                if (WadeAt(v, w, w0.X, w0.Y) == 1)
                {
                    // Already in the pond: one round in three splashes, then 240 rounds of
                    // cooldown. Otherwise this branch returns false without trying later options.
                    if (v.Round >= L.SplashCool && HS(v, sim, v.Round, 1521L) % 3u == 0u)
                    {
                        StartAct(v, sim, L, 5, -1, -1, w0.X, w0.Y);
                        L.SplashCool = v.Round + 240L;
                        return true;
                    }
                    return false;
                }
                // Heads for the pond only one 48-round window in three.
                if (HS(v, sim, v.Round / 48L, 1522L) % 3u != 0u) return false;
                double ux, uy;
                if (!World2D.Unit(w0.X - w.Pond.X, w0.Y - w.Pond.Y, out ux, out uy)) { ux = 1.0; uy = 0.0; }
                double water = Math.Min(w.Pond.Rx, w.Pond.Ry) * WaterFrac(w.Pond);
                // The target lies on the resident's side of the pond, beyond the deep part, at 85%
                // or more of the water radius.
                double r = Math.Max((DeepR(v, w.Pond) + World2DFoot.BuddyROf(v) + 0.4) / v.Span, water * 0.85);
                World2DStep.SteerToward(sim, w0, w.Pond.X + ux * r, w.Pond.Y + uy * r, sp);
                return true;
            }
            return false;
        }
        private static int ShakeTarget(ValeShared v, WildsState w, Sim sim, World w0)
        {
            // Loose food within reach makes shaking pointless.
            Target food = World2DStep.NearestIngestible2D(w0, World2DStep.OfferedIdx(sim));
            double fd = food != null ? food.Dist / 0.015714285714285715 : 1e9;
            if (fd <= 4.454545454545454) return -1;
            int best = -1;
            // Only plants nearer than 8 units and nearer than the food are considered.
            double bd = Math.Min(8.0, fd);
            for (int i = 0; i < w.Flora.Count; i++)
            {
                var fl = w.Flora[i];
                if (fl.Stage != 4 || fl.FruitT < WildsTune.FruitEco(v, fl.Fam) / 2) continue;
                double d = DistU(v, w0.X, w0.Y, fl.X, fl.Y);
                if (d >= bd) continue;
                if (fl.Gen != null && w.Web != null)
                {
                    int kind = DropKind(v, w, fl, true);
                    if (kind < 0 || !WildWeb.CanDrop(w, fl, kind)) continue;
                }
                // A plant with its own product already lying within 2.6 units is skipped; Drop
                // would refuse it anyway.
                bool hanging = false;
                for (int j = 0; j < v.Objects.Count && !hanging; j++)
                {
                    var o = v.Objects[j];
                    if (o != null && o.Present && ProductOf(fl.Fam, o.Kind, v.Vivarium) && DistU(v, o.X, o.Y, fl.X, fl.Y) < 2.6)
                        hanging = true;
                }
                if (!hanging) { bd = d; best = i; }
            }
            return best;
        }
        private static bool SeekShelter(ValeShared v, WildsState w, Sim sim, WildsLife L, WeatherNow now, Nature nat, double sp, bool approach)
        {
            // Shelter is wanted in rain of Wet 100 or more, in cold of TempOff -12 or lower, or in
            // heat 10 degrees over the set point.
            bool wet = now.Wet >= 100;
            bool cold = now.TempOff <= -12.0;
            bool hot = now.TempOff > 0.0 && sim.BodyTemp >= Immune.SetPoint(sim) + 10.0;
            if (!wet && !cold && !hot) return false;
            int bit = 1 << now.Kind;
            // Loved weather does not drive a comfortable resident indoors.
            if ((nat.Loves & bit) != 0 && sim.ThermStress < 10.0) return false;
            bool dislikes = (nat.Dislikes & bit) != 0;
            // When the resident is hungry enough, approach gives up on shelter; disliked weather
            // raises that threshold by 15.
            if (approach && sim.Chem[16] >= 160.0 + (dislikes ? 15 : 0)) return false;
            var w0 = sim.World;
            // Already sheltered: the act is labelled and counted, and false lets the caller go on
            // to other errands.
            if (ShelterAt(v, w0.X, w0.Y))
            {
                Label(v, L, 7, -1, -1, w0.X, w0.Y);
                NoteShelter(L, now);
                return false;
            }
            double sx, sy;
            // A hearth shelter within 21 units comes first, or 31.5 units in disliked weather.
            if (v.Hearth != null && Hearth.ShelterFor(v, sim, 21.0 * (dislikes ? 1.5 : 1.0), out sx, out sy))
            {
                World2DStep.SteerToward(sim, w0, sx, sy, sp);
                Label(v, L, 7, -1, -1, sx, sy);
                return true;
            }
            if (!NearestShelter(v, w0.X, w0.Y, 14.0 * (dislikes ? 1.5 : 1.0), out sx, out sy)) return false;
            World2DStep.SteerToward(sim, w0, sx, sy, sp);
            Label(v, L, 7, -1, -1, sx, sy);
            return true;
        }
        private static void NoteShelter(WildsLife L, WeatherNow now)
        {
            // Counted once per weather spell.
            if (L.ShelterSpell == now.SpellIndex) return;
            L.ShelterSpell = now.SpellIndex;
            L.Sheltered += 1;
        }
        private static bool SeekHuddle(ValeShared v, Sim sim, WildsLife L, WeatherNow now, double sp, bool approach)
        {
            // Huddling needs TempOff of -12 or below.
            if (now.TempOff > -12.0 || sim.Chem[16] >= 160.0) return false;
            string friend = World2DKin.BestFriend(sim);
            if (friend == null || v.Snap == null) return false;
            int fi = -1;
            for (int i = 0; i < v.Residents.Count && i < v.Snap.Length; i++)
                if (v.Residents[i] != null && v.Residents[i].GenomeSeed == friend) { fi = i; break; }
            if (fi < 0 || v.Snap[fi] == null || !v.Snap[fi].Alive || v.Snap[fi].Carried) return false;
            var w0 = sim.World;
            var nb = v.Snap[fi];
            double d = DistU(v, w0.X, w0.Y, nb.X, nb.Y);
            if (d > 20.0) return false;
            // A friend standing somewhere more than 4 degrees colder is not worth going to.
            if (WorldStep.AmbTempOf(nb.X) < WorldStep.AmbTempOf(w0.X) - 4.0) return false;
            // Within 2.6 units the huddle is counted once per spell, and false lets other errands
            // run.
            if (d <= 2.6)
            {
                Label(v, L, 11, -1, -1, nb.X, nb.Y);
                if (L.HuddleSpell != now.SpellIndex)
                {
                    L.HuddleSpell = now.SpellIndex;
                    L.Huddles += 1;
                    First(sim, L, 1024, "huddled with a friend for warmth");
                }
                return false;
            }
            World2DStep.SteerToward(sim, w0, nb.X, nb.Y, sp);
            Label(v, L, 11, -1, -1, nb.X, nb.Y);
            return true;
        }
        private static bool SeekComfort(ValeShared v, Sim sim, WildsLife L, double sp)
        {
            // Only a body temperature 10 or more from the set point starts this.
            double off = sim.BodyTemp - Immune.SetPoint(sim);
            if (off < 10.0 && off > -10.0) return false;
            var w0 = sim.World;
            // The target x is a linear map of the set point and the current offset, clamped to
            // 0.05..0.95. A resident already within 0.05 of it stays put.
            double tx = (Immune.SetPoint(sim) - TempOffset(sim) - 55.0) / 150.0;
            tx = World2D.ClampWall(tx < 0.05 ? 0.05 : tx > 0.95 ? 0.95 : tx);
            if (Math.Abs(w0.X - tx) <= 0.05) return false;
            World2DStep.SteerToward(sim, w0, tx, w0.Y, sp);
            Label(v, L, 7, -1, -1, tx, w0.Y);
            return true;
        }
        private static bool SeekLava(ValeShared v, Sim sim, WildsLife L, double sp)
        {
            // Only in worlds with lava, and not when chemical 16 is 160 or more.
            if (!Ground.HasLava(v) || sim.Chem[16] >= 160.0) return false;
            double off = sim.BodyTemp - Immune.SetPoint(sim);
            var w0 = sim.World;
            double tx, ty;
            if (off <= -10.0)
            {
                if (!Ground.WarmSpot(v, w0.X, w0.Y, 30.0, out tx, out ty)) return false;
                if (DistU(v, w0.X, w0.Y, tx, ty) <= 1.2)
                {
                    Label(v, L, 7, -1, -1, tx, ty);
                    if (v.Craft != null) Craft.WarmedByLava(sim);
                    return false;
                }
                World2DStep.SteerToward(sim, w0, tx, ty, sp);
                Label(v, L, 7, -1, -1, tx, ty);
                return true;
            }
            if (off >= 10.0 && Ground.HeatAt(v, w0.X, w0.Y) > 0.0)
            {
                if (!Ground.CoolSpot(v, w0.X, w0.Y, 16.0, out tx, out ty)) return false;
                World2DStep.SteerToward(sim, w0, tx, ty, sp);
                Label(v, L, 7, -1, -1, tx, ty);
                return true;
            }
            return false;
        }
        /// <summary>What the wilds give a resting buddy: shelter, warmth, coolness, basking, or fireflies to watch.</summary>
        public static bool Rest(Sim sim, double sp)
        {
            ValeShared v; WildsState w;
            // Checked in this order: shelter, huddle, lava, comfort, basking, fireflies. Only the
            // first four can take the step.
            if (!Ready(sim, out v, out w)) return false;
            var L = LifeOf(sim);
            WeatherNow now = Now(v, w);
            Nature nat = Nature.Of(sim);
            var w0 = sim.World;
            if (SeekShelter(v, w, sim, L, now, nat, sp, false)) return true;
            if (SeekHuddle(v, sim, L, now, sp, false)) return true;
            if (SeekLava(v, sim, L, sp)) return true;
            if (SeekComfort(v, sim, L, sp)) return true;
            bool night = w.Light < 40;
            // Basking needs daylight in kind 0 or 7 weather the nature loves, nature group 2, the
            // open, and low thermal stress.
            if (!night && (now.Kind == 0 || now.Kind == 7) && (nat.Loves & (1 << now.Kind)) != 0 && nat.Group == 2
                && !ShelterAt(v, w0.X, w0.Y) && sim.ThermStress < 10.0)
            {
                Label(v, L, 15, -1, -1, w0.X, w0.Y);
                BiochemStep.FireStim(sim, 6, 4.0, 0);
                return false;
            }
            // At night a visible critter within 12 units (the nearest query uses 16) is labelled
            // act 8, with a firefly milestone.
            if (night && v.Snap != null)
            {
                int self = v.Residents.IndexOf(sim);
                int s, i;
                double x, y, z;
                int state;
                if (self >= 0 && self < v.Snap.Length && v.Snap[self] != null
                    && Critters.Nearest(v, w0.X, w0.Y, 12.0, 16, v.Round, out s, out i) >= 0
                    && Critters.At(v, s, i, v.Round, out x, out y, out z, out state)
                    && Critters.SeesPoint(v, v.Snap[self], x, y, 12.0))
                {
                    Label(v, L, 8, s, i, x, y);
                    First(sim, L, 32, "watched the fireflies");
                }
            }
            return false;
        }
        public static void PlayRide(Sim sim, double sp)
        {
            ValeShared v; WildsState w;
            // Inside an owned act, play adds nothing.
            if (!Ready(sim, out v, out w) || sim.Soc.CarryIdx >= 0) return;
            var L = LifeOf(sim);
            Nature nat = Nature.Of(sim);
            var w0 = sim.World;
            if (WildsAct.Owned(L.Act)) return;
            if (WadeAt(v, w, w0.X, w0.Y) != 0)
            {
                // On water, pond lovers splash every time the cooldown allows; others one time in
                // three.
                int odds = nat.LovesPond ? 1 : 3;
                if (v.Round >= L.SplashCool && HS(v, sim, v.Round, 1523L) % (uint)odds == 0u)
                {
                    StartAct(v, sim, L, 5, -1, -1, w0.X, w0.Y);
                    L.SplashCool = v.Round + 240L;
                    return;
                }
            }
            CritterEntry(v, w, sim, L, nat, sp);
        }
        private static bool CritterEntry(ValeShared v, WildsState w, Sim sim, WildsLife L, Nature nat, double sp)
        {
            var ch = sim.Chem;
            // Chemicals 16 and 32 at 130, or 19 at 110, end interest in critters.
            if (ch[16] >= 130.0 || ch[32] >= 130.0 || ch[19] >= 110.0) return false;
            int self = v.Residents.IndexOf(sim);
            if (self < 0 || v.Snap == null || self >= v.Snap.Length || v.Snap[self] == null) return false;
            var me = v.Snap[self];
            var w0 = sim.World;
            long round = v.Round;
            int s, i, mode;
            // Acts 3, 9 and 8 with a target and activity in the last 48 rounds continue the same
            // critter.
            bool ongoing = (L.Act == 3 || L.Act == 9 || L.Act == 8) && L.ActS >= 0 && round - L.ActRound <= 48L;
            if (ongoing)
            {
                s = L.ActS; i = L.ActI;
                mode = L.Act == 3 ? 0 : L.Act == 9 ? 2 : 1;
                // An expired pursuit ends with a 240-round cooldown.
                if (round >= L.ActEnd)
                {
                    L.ChaseCool = round + 240L;
                    L.Act = 0; L.ActS = -1; L.ActI = -1;
                    return false;
                }
            }
            else
            {
                // A new pursuit needs no cooldown and a roll at odds set by life stage.
                if (round < L.ChaseCool) return false;
                int stage = Stage(sim);
                if (HS(v, sim, round, 193L) % (uint)WildsTune.CHASE_ODDS[stage] != 0u) return false;
                if (!SeeCritter(v, w, me, nat.FavSpecies, round, out s, out i)) return false;
                // Hunt 3 picks a mode at random; otherwise the nature's hunt value is the mode.
                mode = nat.Hunt == 3 ? (int)(HS(v, sim, round, 194L) % 3u) : nat.Hunt;
                // Stage 0 cannot stalk, and stage 5 and older only watch.
                if (stage == 0 && mode == 2) mode = 0;
                if (stage >= 5 && mode == 0) mode = 1;
                if (mode != 1)
                {
                    L.Chases += 1;
                    First(sim, L, 4, "chased a little creature");
                }
                else L.Studies += 1;
                // Watching lasts 48 rounds; chasing and stalking last 120.
                L.ActEnd = round + (mode == 1 ? 48 : 120);
            }
            double x, y, z;
            int state;
            // A critter in any state other than 0 or 3 ends the pursuit.
            if (!Critters.At(v, s, i, round, out x, out y, out z, out state) || (state != 0 && state != 3))
            {
                L.Act = 0; L.ActS = -1; L.ActI = -1;
                return false;
            }
            double d = DistU(v, w0.X, w0.Y, x, y);
            // end keeps the deadline set when the pursuit began, so labelling below does not
            // extend it.
            long end = L.ActEnd;
            switch (mode)
            {
                // Chasing runs at 1.3 times speed and pounces (act 4) within 1.6 units.
                case 0:
                    if (d <= 1.6 && state == 0)
                    {
                        StartAct(v, sim, L, 4, s, i, x, y);
                        return true;
                    }
                    World2DStep.SteerToward(sim, w0, x, y, sp * 1.3);
                    BiochemStep.FireStim(sim, 1, 2.0, 0);
                    L.Act = 3;
                    break;
                // Stalking creeps at 0.45 times speed; within 3.4 units it startles the critter
                // toward the resident's heading and starts a catch (act 10).
                case 2:
                    if (d <= 3.4 && state == 0)
                    {
                        Critters.Startle(v, w, s, i, w0.Hx, w0.Hy, sim.GenomeSeed, true);
                        StartAct(v, sim, L, 10, s, i, x, y);
                        return true;
                    }
                    World2DStep.SteerToward(sim, w0, x, y, sp * 0.45);
                    L.Act = 9;
                    break;
                // Watching approaches at 0.7 times speed to within 3 units, then only faces the
                // critter.
                default:
                    if (d > 3.0) World2DStep.SteerToward(sim, w0, x, y, sp * 0.7);
                    else Face(w0, x, y);
                    L.Act = 8;
                    break;
            }
            L.ActS = s; L.ActI = i;
            L.ActX = x; L.ActY = y;
            L.ActRound = round;
            L.ActEnd = end;
            return true;
        }
        private static bool SeeCritter(ValeShared v, WildsState w, NeighbourSnap me, int fav, long t, out int s, out int i)
        {
            s = -1; i = -1;
            // Only critters in state 0, seen within 12 units, count.
            double bd = 12.0;
            bool gotFav = false;
            for (int sp = 0; sp < 9; sp++)
                for (int k = 0; k < w.Pop[sp]; k++)
                {
                    double x, y, z;
                    int state;
                    if (!Critters.At(v, sp, k, t, out x, out y, out z, out state) || state != 0
                        || !Critters.SeesPoint(v, me, x, y, 12.0)) continue;
                    double d = World2D.DistU(v.Span, me.X, me.Y, x, y);
                    bool isFav = sp == fav;
                    // The first visible favourite beats any non-favourite regardless of distance;
                    // after that only nearer favourites replace it.
                    if (gotFav && !isFav) continue;
                    if ((isFav && !gotFav) || d < bd)
                    {
                        bd = d; s = sp; i = k;
                        if (isFav) gotFav = true;
                    }
                }
            return s >= 0;
        }
        /// <summary>Where a carry of reason <paramref name="why"/> is headed: the bury spot, or the hand (else home).</summary>
        public static bool DeliverPull(Sim sim, int why, out double tx, out double ty)
        {
            // Returns false when there is no destination, leaving tx and ty at 0.
            tx = 0.0; ty = 0.0;
            var L = sim.Wilds;
            var w0 = sim.World;
            if (L == null || w0 == null) return false;
            if (why == 4)
            {
                tx = L.BuryX; ty = L.BuryY;
                return true;
            }
            if (why == 5)
            {
                if (HandNear(sim))
                {
                    tx = sim.HandX.Value; ty = sim.HandY.Value;
                    return true;
                }
                // Without the hand, a keepsake goes home; a home index outside 0..255 means no
                // home.
                if (w0.Home < 0 || w0.Home >= 256) return false;
                tx = World2D.CellX(w0.Home);
                ty = World2D.CellY(w0.Home);
                return true;
            }
            return false;
        }
        private static int RareSeen(ValeShared v, WildsState w, Sim sim)
        {
            // Needs this resident's own snapshot, which gives its view.
            int self = v.Residents.IndexOf(sim);
            if (self < 0 || v.Snap == null || self >= v.Snap.Length || v.Snap[self] == null) return -1;
            var me = v.Snap[self];
            int best = -1;
            double bd = 12.0;
            for (int i = 0; i < w.Wild.Count; i++)
            {
                var wt = w.Wild[i];
                if (wt.Rot >= 0 || wt.Offered || !IsRare(v, wt.ObjId)) continue;
                int oi = ObjIndex(v, wt.ObjId);
                if (oi < 0) continue;
                var o = v.Objects[oi];
                if (!o.Present || o.Carried || o.Locked || oi == v.Held) continue;
                double d = DistU(v, me.X, me.Y, o.X, o.Y);
                // The nearest rare, unoffered, never-rotting thing in sight within 12 units; a
                // later one at equal distance replaces an earlier one.
                if (!(d > bd) && Critters.SeesPoint(v, me, o.X, o.Y, 12.0)) { bd = d; best = oi; }
            }
            return best;
        }
        private static bool HandNear(Sim sim)
        {
            // The hand counts as near only with a full position and a sighting within 1800 units
            // of the bio clock.
            return sim.HandX.HasValue && sim.HandY.HasValue && sim.HandT.HasValue
                && !(sim.Clocks.Bio - sim.HandT.Value > 1800L);
        }
        /// <summary>Keep a carried thing with its carrier, and drop it when the carry has gone stale.</summary>
        public static void StepCarry(Sim sim)
        {
            // Runs each step for any resident with a carry index.
            var w0 = sim.World;
            int oi = sim.Soc.CarryIdx;
            var v = w0 == null ? null : w0.Shared;
            if (v == null || oi < 0) return;
            // A carry index pointing at nothing carried is cleared along with its reason and
            // target.
            if (oi >= v.Objects.Count || v.Objects[oi] == null || !v.Objects[oi].Carried)
            {
                sim.Soc.CarryIdx = -1;
                sim.Play.CarryWhy = 0;
                sim.Play.CarryFor = null;
                return;
            }
            var o = v.Objects[oi];
            // The carried thing moves with its carrier.
            o.X = w0.X; o.Y = w0.Y;
            var L = LifeOf(sim);
            // During the bury, fake-bury and give acts the thing must stay in hand, so drop rules
            // are skipped.
            if (WildsAct.Owned(L.Act) && (L.Act == 1 || L.Act == 17 || L.Act == 13)) return;
            bool burying = sim.Play.CarryWhy == 4;
            // Sleep, missing wilds, or chemical 16 (125 while burying, else 200) makes the
            // resident drop it.
            bool drop = Mind.IsAsleep(sim) || sim.Chem[16] >= (burying ? 125.0 : 200.0) || v.Wilds == null;
            if (!drop && burying)
            {
                // Distance is tracked in tenths of a unit. The trip must get more than 1 unit
                // closer within 240 rounds, or the thing is dropped with a 360-round bury
                // cooldown.
                int d = (int)(DistU(v, w0.X, w0.Y, L.BuryX, L.BuryY) * 10.0);
                if (L.BuryBest < 0 || d < L.BuryBest - 10)
                {
                    L.BuryBest = d;
                    L.BuryGoSince = v.Round;
                }
                else if (v.Round - L.BuryGoSince > 240L)
                {
                    drop = true;
                    L.BuryCool = v.Round + 360L;
                }
            }
            // A keepsake carried 1200 rounds without the hand turns into carry reason 1 when the
            // resident has a home, or is dropped otherwise.
            if (!drop && sim.Play.CarryWhy == 5 && !HandNear(sim) && L.KeepRound >= 0L && v.Round - L.KeepRound > 1200L)
            {
                if (w0.Home >= 0 && w0.Home < 256)
                {
                    sim.Play.CarryWhy = 1;
                    L.KeepRound = -1L;
                    return;
                }
                drop = true;
            }
            if (drop)
            {
                // Dropping clears the keepsake and progress trackers too.
                World2DBuild.Drop(sim);
                L.KeepRound = -1L;
                L.BuryBest = -1;
                L.BuryGoSince = -1L;
            }
        }
        /// <summary>The carrier has arrived: start the burial (or its fake) or the giving.</summary>
        public static void Arrive(Sim sim)
        {
            // Runs when a carry reaches its destination.
            var w0 = sim.World;
            var v = w0 == null ? null : w0.Shared;
            var w = v == null ? null : v.Wilds;
            if (w == null || w.Disabled) return;
            int why = sim.Play.CarryWhy;
            var L = LifeOf(sim);
            if (WildsAct.Owned(L.Act)) return;
            if (why == 4)
            {
                // Burial starts only within 1.2 units of the bury spot. A watched resident fakes
                // first unless it has already faked this trip.
                if (DistU(v, w0.X, w0.Y, L.BuryX, L.BuryY) > 1.2) return;
                L.BuryBest = -1;
                L.BuryGoSince = -1L;
                if (!L.BuryFaked && WouldFake(v, sim, L))
                {
                    StartAct(v, sim, L, 17, -1, -1, L.BuryX, L.BuryY);
                    return;
                }
                StartAct(v, sim, L, 1, -1, -1, L.BuryX, L.BuryY);
                return;
            }
            if (why == 5 && HandNear(sim))
            {
                // Giving starts within 3.2 units of the hand.
                if (DistU(v, w0.X, w0.Y, sim.HandX.Value, sim.HandY.Value) > 3.2) return;
                StartAct(v, sim, L, 13, -1, -1, sim.HandX.Value, sim.HandY.Value);
            }
        }

        /// <summary>
        /// Runs a reduced eco round: pond, flora, seeds, rot, soil and critters, without weather
        /// spells, web sync, seed bank, finds or moods.
        /// </summary>
        internal static void DevEco(ValeShared v, WildsState w)
        {
            WeatherNow now = Now(v, w);
            PondRound(v, w, now);
            FloraRound(v, w, now);
            SeedRound(v, w, now);
            WildRound(v, w);
            SoilRound(v, w, now);
            w.EcoLight = w.Light;
            w.EcoTick = v.Tick;
            w.Eco += 1L;
            Critters.Round(v, w, now);
            w.MarksStamp += 1;
        }
        /// <summary>
        /// Places one plant of the given family and stage at a hashed spot that FloraFits accepts,
        /// trying up to 48 spots. Stage 5 starts at the end of its life.
        /// </summary>
        internal static void DevPlant(ValeShared v, WildsState w, int fam, int stage, int k)
        {
            for (int tries = 0; tries < 48; tries++)
            {
                uint h = H(v, 3552u, (uint)(k * 48 + tries));
                double x = 0.1 + U01(h) * 0.8;
                double y = 0.1 + U01(Rng.Fmix32(h)) * 0.8;
                if (!FloraFits(v, w, null, x, y, 2.2)) continue;
                w.Flora.Add(new Flora { Id = w.NextId++, Fam = fam, Stage = stage, Grow = 400, Water = 200, Hp = 255,
                    Life = 7200, Age = stage == 5 ? 7200 : 0, Pollen = stage == 4 ? 200 : 0,
                    X = x, Y = y, Born = v.Tick, By = "" });
                return;
            }
        }
        /// <summary>
        /// Makes one common and one rare find of each kind 17, 18 and 19 around the first resident,
        /// 3.5 units out.
        /// </summary>
        internal static void DevFinds(ValeShared v, WildsState w)
        {
            if (v.Residents.Count == 0 || v.Residents[0] == null || v.Residents[0].World == null) return;
            var w0 = v.Residents[0].World;
            int[] kinds = { 17, 18, 19 };
            for (int k = 0; k < 3; k++)
                for (int rare = 0; rare < 2; rare++)
                {
                    // Advances v.NextId until IsRare of NextId + 1 matches the wanted rarity, at
                    // most 64 steps.
                    for (int n = 0; n < 64 && IsRare(v, v.NextId + 1) != (rare == 1); n++) v.NextId += 1;
                    // Bearings 1, 3, 5 up to 11 keep the six finds apart.
                    int d = (k * 2 + rare) * 2 + 1;
                    MakeWild(v, w, kinds[k], World2D.ClampWall(w0.X + Weather.DirX(d) * 3.5 / v.Span),
                        World2D.ClampWall(w0.Y + Weather.DirY(d) * 3.5 / v.Span), -1);
                }
        }
        /// <summary>
        /// Does nothing while any offer stands.
        /// </summary>
        internal static void DevKeepsake(ValeShared v, WildsState w, Sim r)
        {
            for (int i = 0; i < w.Wild.Count; i++) if (w.Wild[i].Offered) return;
            var w0 = r.World;
            double x = World2D.ClampWall(w0.X + w0.Hx * 2.2 / v.Span);
            double y = World2D.ClampWall(w0.Y + w0.Hy * 2.2 / v.Span);
            for (int n = 0; n < 64; n++)
            {
                if (IsRare(v, v.NextId + 1)) break;
                v.NextId += 1;
            }
            int oi = MakeWild(v, w, 17, x, y, -1);
            if (oi < 0) return;
            v.Objects[oi].Locked = true;
            // MakeWild appends its entry last, so the final entry is the new one.
            var wt = w.Wild[w.Wild.Count - 1];
            wt.Offered = true;
            wt.Giver = r.GenomeSeed;
            wt.OfferRound = v.Round;
        }

        /// <summary>
        /// Called by Pull before a plant is removed; by default it is WildWeb.PlantDied.
        /// </summary>
        public static Action<ValeShared, WildsState, Flora> PlantPulled = new Action<ValeShared, WildsState, Flora>(WildWeb.PlantDied);
        /// <summary>
        /// Founding weights for families 0 to 3 outside a vivarium, summing to 11.
        /// </summary>
        private static readonly int[] FOUND_FAM_W = new int[] { 3, 3, 2, 3 };
        /// <summary>The clearest pond spot the last pond search saw: clearance, x, y.</summary>
        public static readonly double[] DiagPond = new double[8];
    }
}
