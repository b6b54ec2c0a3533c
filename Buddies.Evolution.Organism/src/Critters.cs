using System;

namespace Buddies.Evolution.Organism
{
    // ─── the critter field ───────────────────────────────────────────────────────
    //   slotted animals that animate the place without dying, hunting or feeding anything.
    //   A critter has a species, a slot and a point in the world (At), and that is all.
    //
    //   ANCHORING. Every critter has one anchor at a time, chosen each round as the highest
    //   seeded score among its candidates: flora, open or rich cells, uncovered wild things,
    //   points on the pond, and finally a host structure, which overrides the rest.
    //   Slots the world hasn't earned yet sit out a round.
    public static class Critters
    {
        /// <summary>
        /// BASE[s] is the first flat slot index of species s, a running sum of the nine caps;
        /// BASE[9] is the total. With caps 2, 3, 1 the first entries would be 0, 2, 5, 6.
        /// </summary>
        static readonly int[] BASE = MakeBase();
        public static readonly int SLOTS = BASE[9];

        // Anchor candidate kinds.
        const int AK_NONE = 0, AK_FLORA = 1, AK_POINT = 2;
        // the per-round cell wells, sized the first time EnsureAnchors runs.
        [ThreadStatic] static bool[] _cellOk;
        [ThreadStatic] static bool[] _rich;

        static int[] MakeBase() // from WildsTune.POP_CAP, not a second copy of the table
        {
            var b = new int[10];
            for (int s = 0; s < 9; s++) b[s + 1] = b[s] + WildsTune.POP_CAP[s];
            return b;
        }

        /// <summary>
        /// Flat slot for species s, index i. There is no range check, so i must stay below Cap(s)
        /// or the index runs into the next species.
        /// </summary>
        public static int Slot(int s, int i) => BASE[s] + i;
        /// <summary>
        /// Out-of-range species give a cap of 0 rather than throwing, so callers may pass any int.
        /// </summary>
        public static int Cap(int s) => s >= 0 && s < 9 ? WildsTune.POP_CAP[s] : 0;

        // ANCHORING: where each slot is held this round.
        internal static void EnsureAnchors(ValeShared v, WildsState w)
        {
            // AnchorsAt is stamped only at the end. If this method throws part way, the next call
            // redoes the whole pass instead of reusing half-written anchors.
            if (w.AnchorsAt == w.Eco) return; // once per world round, however many people look
            // the per-round cell wells (open-point masks) live in one stable array, not a
            // per-critter scratch — computed once here, the first time a round needs them.
            int cells = 16 * 16;
            // These arrays are ThreadStatic, so each thread lazily gets its own pair. A field
            // initializer would run on only one thread and leave the others null.
            var cellOk = _cellOk ?? (_cellOk = new bool[cells]);
            var rich = _rich ?? (_rich = new bool[cells]);

            for (int c = 0; c < cells; c++)
            {
                double cx = World2D.CellX(c), cy = World2D.CellY(c);
                // A cell is open when the grid allows it, it is off the pond water, and no flora
                // lies within 1.2 of its centre.
                bool open = World2D.IsOpen(v.Grid, cx, cy) && (w.Pond == null || !Wilds.InWater(v, w.Pond, cx, cy, 0d))
                    && !Wilds.NearFlora(v, w, cx, cy, 1.2);
                cellOk[c] = open;
                // Written as !(x < 120) so rich means soil of 120 or more. This matches the rich
                // count in Round, which also uses 120.
                rich[c] = open && !(w.Soil[c] < 120);
            }
            Weather.At(v, w.EcoTick);
            // The seed changes once per 100 eco units, so anchors stay put for that span even if
            // this method runs more often. For example, Eco values 300 to 399 all give round 3.
            uint round = (uint)(w.Eco / 100);
            for (int s = 0; s < 9; s++)
                for (int i = 0; i < WildsTune.POP_CAP[s]; i++)
                {
                    int k = BASE[s] + i;
                    // one running best over every candidate, by its seeded score
                    uint best = 0;
                    bool found = false;
                    int anchKind = AK_NONE, anchIdx = -1;
                    double ax = 0, ay = 0;

                    // flora candidates
                    for (int fi = 0; fi < w.Flora.Count; fi++)
                    {
                        Flora f = w.Flora[fi];
                        if (!FloraFor(s, f)) continue;
                        // Each candidate family adds its own offset to k * 65537: 0 for flora,
                        // 131072 for cells, 196608 for pond points, 262144 for wild things. This
                        // keeps hashes from different families from sharing inputs while the ids
                        // stay under 65536.
                        uint sc = Wilds.H(v, (uint)k * 65537u + (uint)f.Id, round);
                        // The first candidate is always taken, even with a score of 0, so best
                        // starts at 0 without ever rejecting a real candidate. On equal scores the
                        // earlier candidate keeps its place.
                        if (!found || sc > best)
                        {
                            found = true; best = sc; anchKind = AK_FLORA; anchIdx = fi; ax = f.X; ay = f.Y;
                        }
                    }

                    // cell candidates: any open cell for species 3, rich soil for 2 and 6
                    if (s == 3 || s == 6 || s == 2)
                        for (int c = 0; c < cells; c++)
                        {
                            bool ok = s == 3 ? cellOk[c] : rich[c];
                            if (!ok) continue;
                            uint sc = Wilds.H(v, (uint)k * 65537u + 131072u + (uint)c, round);
                            if (!found || sc > best) { found = true; best = sc; anchKind = AK_POINT; anchIdx = -1; ax = World2D.CellX(c); ay = World2D.CellY(c); }
                        }

                    // species 2 also takes uncovered wild things
                    if (s == 2)
                        for (int ri = 0; ri < w.Wild.Count; ri++)
                        {
                            WildThing rt = w.Wild[ri];
                            // A negative Rot or an Offered thing is never picked as an anchor.
                            if (rt.Rot < 0 || rt.Offered) continue;
                            uint sc = Wilds.H(v, (uint)k * 65537u + 262144u + (uint)rt.ObjId, round);
                            if (!found || sc > best) { found = true; best = sc; anchKind = AK_POINT; anchIdx = -1; ax = rt.X; ay = rt.Y; }
                        }

                    // pond candidates: species 4 just past the rim, species 8 inside the water
                    if (w.Pond != null && (s == 4 || s == 8))
                    {
                        PondState P = w.Pond; double wf = Wilds.WaterFrac(P);
                        // Species 4 rings the pond 0.9 tiles past its shrunken rim, with the tile
                        // distance divided by Span into world units. Species 8 stays within 45
                        // percent of the water radius.
                        double rxn = s == 4 ? P.Rx * wf + 0.9 / v.Span : P.Rx * wf * 0.45;
                        double ryn = s == 4 ? P.Ry * wf + 0.9 / v.Span : P.Ry * wf * 0.45;
                        for (int n = 0; n < 16; n++)
                        {
                            uint sc = Wilds.H(v, (uint)k * 65537u + 196608u + (uint)n, round);
                            if (!found || sc > best) { found = true; best = sc; anchKind = AK_POINT; anchIdx = -1; ax = P.X + Weather.DirX(n) * rxn; ay = P.Y + Weather.DirY(n) * ryn; }
                        }
                    }

                    // a host on a craft overrides every other candidate
                    if (v.Craft != null && HostOf(v, w, s, i, out double hx, out double hy))
                    {
                        found = true; anchKind = AK_POINT; anchIdx = -1; ax = hx; ay = hy;
                    }

                    // If nothing was found the kind is NONE, and At() then reports the slot as
                    // absent. The index and position are still written so stale values never
                    // survive.
                    w.AnchorKind[k] = found ? anchKind : AK_NONE;
                    w.AnchorIdx[k]  = anchIdx;
                    w.AnchorX[k]    = ax;
                    w.AnchorY[k]    = ay;
                }
            // This stamp comes last so a partial pass is never marked as done.
            w.AnchorsAt = w.Eco;
        }

        // the critter's host this round, by slot position.
        static bool HostOf(ValeShared v, WildsState w, int s, int i, out double x, out double y)
        {
            x = y = 0;
            long t = w.EcoTick;
            switch (s)
            {
                case 2: return Craft.HostAt(v, 8, i, t, lit: false, out x, out y);
                case 7: return Craft.HostAt(v, 18, i, t, lit: false, out x, out y);
                case 1: return Craft.HostAt(v, 19, i, t, lit: false, out x, out y);
                case 0:
                {
                    // outdoor hosts first, then the indoor ones
                    int outN = Craft.HostCount(v, 19, t, lit: false);
                    // Species 0 numbers its outdoor hosts first and its indoor hosts after them. A
                    // slot index past outN becomes an index into the indoor list.
                    return i < outN ? Craft.HostAt(v, 19, i, t, lit: false, out x, out y)
                        : Craft.HostAt(v, 5, i - outN, t, lit: true, out x, out y);
                }
                default: return false;
            }
        }

        // what a critter may count as its home flora.
        static bool FloraFor(int s, Flora f)
        {
            // Stages 3 and 4 count as fruited. Stage 5 is treated as dead everywhere in this file.
            bool fruited = f.Stage == 3 || f.Stage == 4;
            switch (s)
            {
                case 0: return fruited && f.Fam == 3;
                case 1: return fruited && (f.Fam == 3 || f.Fam == 1);
                case 2: return fruited && f.Fam == 0;
                case 4: return fruited && f.Fam == 3;
                // Species 5 takes any living flora from stage 1 up, whatever its family.
                case 5: return f.Stage >= 1 && f.Stage != 5;
                case 7: return fruited && f.Fam == 0;
                default: return false;
            }
        }

        // ROUND, once per world round: nudge counts toward ecology (one step), update anchors,
        // deposit pollen on flowering flora.
        internal static void Round(ValeShared v, WildsState w, WeatherNow now)
        {
            bool dark = w.EcoLight < 40;
            bool wet = now.Kind == 3 || now.Kind == 4;
            bool storm = now.Kind == 4;
            // the round's comfort terms, computed once.
            int treesBig = 0, weeds = 0, shrubby = 0, growing = 0, rich = 0, carcasses = 0;
            foreach (Flora f in w.Flora)
            {
                // Dead flora, stage 5, adds to none of the comfort counts.
                if (f.Stage == 5) continue;
                growing++;
                if (f.Stage >= 3) { if (f.Fam == 3) treesBig++; else if (f.Fam == 1) weeds++; else if (f.Fam == 0) shrubby++; }
            }
            // Rich means soil of 120 or more, the same threshold EnsureAnchors uses.
            for (int c = 0; c < w.Soil.Length; c++) if (w.Soil[c] >= 120) rich++;
            for (int i = 0; i < w.Wild.Count; i++) if (w.Wild[i].Rot >= 0) carcasses++;
            bool pools = w.Puddles.Count > 0;
            int memberH = 0, stageH = 0, grillH = 0, roostInH = 0;
            if (v.Craft != null)
            {
                long t0 = w.EcoTick;
                memberH = Craft.HostCount(v, 8, t0, lit: false);
                stageH = Craft.HostCount(v, 18, t0, lit: false);
                grillH = Craft.HostCount(v, 19, t0, lit: false);
                roostInH = Craft.HostCount(v, 5, t0, lit: true);
            }

            for (int s = 0; s < 9; s++)
            {
                int cap = WildsTune.POP_CAP[s];
                int target;
                switch (s)
                {
                    case 0: target = dark && !storm ? 2 * treesBig + grillH + roostInH : 0; break;
                    case 1: target = !dark && !wet ? treesBig + weeds + grillH : 0; break;
                    // For example, 4 carcasses, 2 shrubs, 16 rich cells and 1 member host give 2 +
                    // 2 + 2 + 1 = 7, which is then capped.
                    case 2: target = carcasses / 2 + shrubby + rich / 8 + memberH; break;
                    case 3: target = !dark && !wet && now.Kind != 6 ? 2 + growing / 6 : 0; break;
                    case 4: target = dark && now.Wet < 40 && now.TempOff > -10.0 ? 3 + 2 * treesBig + (w.Pond != null ? 3 : 0) : 0; break;
                    case 5: target = (wet || pools) ? 1 + growing / 5 : 0; break;
                    case 6: target = (wet || pools) ? 1 + rich / 3 : 0; break;
                    case 7: target = !dark && !storm ? shrubby + stageH : 0; break;
                    // Species 8 fills every slot once the pond level reaches 450, unless there is
                    // a storm.
                    case 8: target = w.Pond != null && w.Pond.Level >= 450 && !storm ? cap : 0; break;
                    default: target = 0; break;
                }
                // a live web's census is the population
                if (w.Web != null) target = WildWeb.Count(w, WildKinds.OfSpecies(s));
                if (target > cap) target = cap;
                if (w.DevAll) target = cap; // developer spawn-all: every slot live, every round too
                // the population crawls toward its target one slot per round
                if (w.Pop[s] < target) w.Pop[s]++;
                else if (w.Pop[s] > target) w.Pop[s]--;
            }
            // The anchors are refreshed only after the counts change, so the pollen pass below
            // reads this round's anchors.
            EnsureAnchors(v, w);
            // where this round's pollen lands: species 0 and 1 anchored on flowering flora
            for (int s = 0; s <= 1; s++)
                for (int i = 0; i < w.Pop[s]; i++)
                {
                    int k = BASE[s] + i;
                    if (w.AnchorKind[k] != AK_FLORA) continue;
                    int fi = w.AnchorIdx[k];
                    // The flora list can shrink between anchoring and this pass, so a stored index
                    // may now be out of range.
                    if (fi < 0 || fi >= w.Flora.Count) continue;
                    Flora f = w.Flora[fi];
                    // Only flowering flora, stage 3, gains pollen. Sat keeps the sum within its
                    // range.
                    if (f.Stage == 3) f.Pollen = Wilds.Sat(f.Pollen + 24);
                }
            Sightings(v, w);
            Perches(v, w);
            Bonds(v, w);

        }

        // NOTICED: a critter or flora within sight radius and the forward cone. A species is
        // discovered once per resident; the first sighting in the world is also recorded.
        static void Sightings(ValeShared v, WildsState w)
        {
            // The snapshot must line up one to one with the residents. If it doesn't, nobody sees
            // anything this round.
            if (v.Snap == null || v.Snap.Length != v.Residents.Count) return;
            long t0 = v.Round;
            for (int ri = 0; ri < v.Residents.Count; ri++)
            {
                Sim r = v.Residents[ri]; NeighbourSnap me = v.Snap[ri];
                if (!Wilds.Up(v, r) || me == null || !me.Alive || me.Asleep || me.Carried) continue;
                WildsLife L = Wilds.LifeOf(r);
                for (int s = 0; s < 9; s++)
                {
                    int bit = 1 << s;
                    // Species this resident already knows are skipped, so each discovery fires at
                    // most once per resident.
                    if ((L.KnownSpecies & bit) != 0) continue;
                    for (int i = 0; i < WildsTune.POP_CAP[s]; i++)
                        if (At(v, s, i, t0, out double x, out double y, out _, out _) && SeesPoint(v, me, x, y, 12.0))
                        {
                            L.KnownSpecies |= bit;
                            BiochemStep.FireStim(r, +1, 50, 0); WorldStep.LogLife(r, "milestone", "discovered a " + Species.NAMES[s]);
                            Wilds.First(r, L, 4096, "discovered a new creature");
                            if ((w.SeenMask & bit) == 0) { w.SeenMask |= bit; w.SeenAt[s] = v.Tick; }
                            // One sighting is enough for the species, so the rest of its slots are
                            // not checked.
                            break;
                        }
                }
                for (int fi = 0; fi < w.Flora.Count; fi++)
                {
                    Flora f = w.Flora[fi];
                    if (SeesPoint(v, me, f.X, f.Y, 12.0))
                    { L.KnownFlora |= 1 << f.Fam; if (!f.Seen && f.By == r.GenomeSeed && (f.Stage == 1 || f.Stage == 2)) Wilds.SawItGrow(v, r, L, f); }
                }
            }
        }

        // within u, FORWARD: the live sight cone (cosine 0.5).
        internal static bool SeesPoint(ValeShared v, NeighbourSnap me, double x, double y, double u)
        {
            if (!(World2D.DistU(v.Span, me.X, me.Y, x, y) <= u)) return false;
            // A point exactly at the viewer has no direction, so it counts as seen.
            if (!World2D.Unit(x - me.X, y - me.Y, out double ux, out double uy)) return true;
            // A dot product of 0.5 or more puts the point within 60 degrees of the heading,
            // assuming Hx and Hy form a unit vector.
            return me.Hx * ux + me.Hy * uy >= 0.5;
        }

        // calm: asleep, idle, or recently paused.
        static bool Calm(ValeShared v, Sim r)
        {
            if (r == null || !r.Alive || r.World == null || r.World.Carried || v.IsFaulted(r)) return false;
            if (Mind.IsAsleep(r) || r.LastAction == 0) return true;               // a sleeping creature is always still
            WildsLife L = r.Wilds;
            // Act 8 counts as a pause. It stays calm for 24 rounds after ActRound.
            return L != null && L.Act == 8 && v.Round - L.ActRound <= 24L;
        }

        static int PerchOn(WildsState w, string seed)
        {
            for (int i = 0; i < w.Perches.Count; i++) if (w.Perches[i].Seed == seed) return i;
            return -1;
        }
        internal static int PerchOf(WildsState w, int s, int i)
        {
            for (int k = 0; k < w.Perches.Count; k++) if (w.Perches[k].S == s && w.Perches[k].I == i) return k;
            return -1;
        }
        internal static int BondOf(WildsState w, int s, int i, string seed)
        {
            for (int k = 0; k < w.Bonds.Count; k++)
            { CritterBond B = w.Bonds[k]; if (B.S == s && B.I == i && B.Seed == seed) return k; }
            return -1;
        }
        internal static int CompanionOf(WildsState w, int s, int i)
        {
            for (int k = 0; k < w.Bonds.Count; k++)
            { CritterBond B = w.Bonds[k]; if (B.Companion && B.S == s && B.I == i) return k; }
            return -1;
        }
        static int CompanionFor(WildsState w, string seed)
        {
            for (int k = 0; k < w.Bonds.Count; k++)
            { CritterBond B = w.Bonds[k]; if (B.Companion && B.Seed == seed) return k; }
            return -1;
        }

        // PERCHING: at most one landing per calm occupant per pass, by a seeded chance.
        static void Perches(ValeShared v, WildsState w)
        {
            // At most 8 perches exist at once across the whole world.
            for (int ri = 0; ri < v.Residents.Count && w.Perches.Count < 8; ri++)
            {
                Sim r = v.Residents[ri];
                if (!Calm(v, r) || PerchOn(w, r.GenomeSeed) >= 0) continue;
                World wd = r.World;
                Nature freed = Nature.Of(r);
                // The loop condition stops the species scan as soon as this resident has a perch.
                for (int s = 0; s < 9 && PerchOn(w, r.GenomeSeed) < 0; s++)
                {
                    if (!Species.Flies(s) && s != 2) continue;                   // the flyers, and species 2
                    for (int i = 0; i < w.Pop[s]; i++)
                    {
                        if (PerchOf(w, s, i) >= 0 || CompanionOf(w, s, i) >= 0 || Startled(w, s, i) >= 0) continue;
                        if (!At(v, s, i, v.Round, out double x, out double y, out _, out int state)
                            || state != 0
                            || World2D.DistU(v.Span, x, y, wd.X, wd.Y) > 6.0) continue;
                        // The chance is 1 in pct: 1 in 20 for the favourite species and 1 in 40
                        // otherwise. An existing bond divides pct by 3, to 6 or 13, never below 1.
                        int pct = s == freed.FavSpecies ? 20 : 40;
                        if (BondOf(w, s, i, r.GenomeSeed) >= 0) pct = System.Math.Max(1, pct / 3);
                        // The hash mixes the eco round with the flat slot, so the roll is
                        // repeatable within a round.
                        if (Wilds.HS(v, r, w.Eco * 64L + BASE[s] + i, 2530) % (uint)pct != 0) continue;
                        Land(v, w, r, s, i);
                        break;
                    }
                }
            }
        }
        static void Land(ValeShared v, WildsState w, Sim r, int s, int i)
        {
            World wd = r.World;
            // A perch lasts 480 rounds. PX and PY remember where the occupant was, so PerchTick
            // can tell when it moves away.
            w.Perches.Add(new CritterPerch { S = s, I = i, Seed = r.GenomeSeed, Until = v.Round + 480L,
                PX = wd.X, PY = wd.Y });
            Bump(w, s, i, r.GenomeSeed, 40);
            WildsLife L = Wilds.LifeOf(r);
            if (!Mind.IsAsleep(r)) BiochemStep.FireStim(r, +1, 30, 0);              // company for the wakeful only
            // Firsts bit 8192 means the landing is logged only the first time.
            if ((L.Firsts & 8192) == 0) WorldStep.LogLife(r, "milestone", "a " + Species.NAMES[s] + " landed on it");
            L.Firsts |= 8192;
        }
        static void Bump(WildsState w, int s, int i, string seed, int amount)
        {
            int k = BondOf(w, s, i, seed);
            if (k < 0)
            {
                if (w.Bonds.Count >= 16)
                { // full → evict the lowest non-companion value; if every kept tie is a companion, the newcomer waits until one lets go
                    int low = -1;
                    for (int q = 0; q < w.Bonds.Count; q++) if (!w.Bonds[q].Companion && (low < 0 || w.Bonds[q].Value < w.Bonds[low].Value)) low = q;
                    // If every bond is a companion, no room is made and the bump is dropped.
                    if (low < 0) return;
                    w.Bonds.RemoveAt(low);
                }
                w.Bonds.Add(new CritterBond { S = s, I = i, Seed = seed, Value = 0 });
                k = w.Bonds.Count - 1;
            }
            w.Bonds[k].Value = Wilds.Sat(w.Bonds[k].Value + amount);
        }

        // BONDS + COMPANIONS: decay while apart; a bond of 200 with a resident becomes a
        // companion, one per resident and one per slot; below 100 it lets go.
        static void Bonds(ValeShared v, WildsState w)
        {
            // Bonds decay by one only on every 120th eco value.
            bool decay = w.Eco % 120 == 0;
            // The loop runs backwards because entries are removed while iterating.
            for (int q = w.Bonds.Count - 1; q >= 0; q--)
            {
                CritterBond B = w.Bonds[q];
                bool there = PerchOf(w, B.S, B.I) >= 0;
                if (!there)
                {
                    // a companion also keeps its value while its occupant is calm.
                    Sim host = null;
                    for (int hi = 0; hi < v.Residents.Count; hi++)
                        if (v.Residents[hi] != null && v.Residents[hi].GenomeSeed == B.Seed) { host = v.Residents[hi]; break; }
                    if (B.Companion && host != null && Calm(v, host)) there = true;
                }
                if (decay && !there) B.Value--;
                // A companion at zero or below is kept. Only non-companions are deleted.
                if (B.Value <= 0 && !B.Companion) { w.Bonds.RemoveAt(q); continue; }  // a companion keeps its memory
                // Below 100 a companion reverts to a plain bond, and it can then be deleted on a
                // later pass.
                if (B.Companion && B.Value < 100) B.Companion = false;
                if (B.Companion || B.Value < 200) continue;
                // A resident has at most one companion and a slot at most one owner. A second bond
                // of 200 waits until both are free.
                if (CompanionFor(w, B.Seed) >= 0 || CompanionOf(w, B.S, B.I) >= 0) continue; // one of hers; the slot belongs to another
                Sim r = null;
                for (int ri = 0; ri < v.Residents.Count; ri++) if (v.Residents[ri] != null && v.Residents[ri].GenomeSeed == B.Seed) { r = v.Residents[ri]; break; }
                if (r == null) continue;                                                // not resident
                B.Companion = true;
                WildsLife L = Wilds.LifeOf(r); L.CompanionS = B.S; WorldStep.LogLife(r, "milestone", "a " + Species.NAMES[B.S] + " became its companion");
                // Firsts bit 256 records that this resident has had a companion.
                L.Firsts |= 256;
            }
        }
        internal static void PerchTick(ValeShared v, WildsState w, Sim r, double x, double y)
        {
            // The loop runs backwards because perches are removed inside it.
            for (int i = w.Perches.Count - 1; i >= 0; i--)
            {
                CritterPerch P = w.Perches[i];
                if (P.Seed != r.GenomeSeed) continue;
                // The perch ends once it expires, or once the occupant moves more than 0.35 from
                // its seat. Written as !(d <= 0.35), a NaN distance also ends it.
                if (v.Round >= P.Until || !(World2D.DistU(v.Span, x, y, P.PX, P.PY) <= 0.35))
                { w.Perches.RemoveAt(i); Startle(v, w, P.S, P.I, -r.World.Hy, r.World.Hx, null,
                    false); } // it lifted off sideways from its occupant's heading
            }
        }

        // STARTLE: expired, unheld startles are dropped.
        internal static void StartleTick(ValeShared v, WildsState w)
        {
            // Held startles never expire here. Only Release clears the Held flag.
            for (int i = w.Startles.Count - 1; i >= 0; i--)
            { CritterStartle S = w.Startles[i]; if (!S.Held && v.Round >= S.Until) w.Startles.RemoveAt(i); }
        }
        internal static int Startled(WildsState w, int s, int i)
        {
            for (int k = 0; k < w.Startles.Count; k++) if (w.Startles[k].S == s && w.Startles[k].I == i) return k;
            return -1;
        }
        // DX, DY is the direction the creature goes (unit-snapped; a zero falls back to 1, 0).
        internal static void Startle(ValeShared v, WildsState w, int s, int i, double dx, double dy, string by, bool held)
        {
            if (!World2D.Unit(dx, dy, out double ux, out double uy)) { ux = 1; uy = 0; }
            int k = Startled(w, s, i);
            if (k < 0)
            {
                // With the 16 entries full, the startle with the earliest Until is evicted. That
                // may still be a held one.
                if (w.Startles.Count >= 16)
                { // every one still running: drop the one ending first
                    int oldest = 0;
                    for (int q = 1; q < w.Startles.Count; q++) if (w.Startles[q].Until < w.Startles[oldest].Until) oldest = q;
                    w.Startles.RemoveAt(oldest);
                }
                w.Startles.Add(new CritterStartle());
                k = w.Startles.Count - 1;
            }
            CritterStartle R = w.Startles[k];
            // An existing record for this slot is reused and overwritten, so a slot has at most
            // one startle.
            R.S = s; R.I = i; R.Dx = ux; R.Dy = uy; R.Held = held; R.By = held ? by : null;
            // A held startle lasts 18 rounds and a free one 36. The easing in At() assumes 36.
            R.Until = v.Round + (held ? 18 : 36);
            // A startled critter always leaves its perch.
            int at = PerchOf(w, s, i); if (at >= 0) w.Perches.RemoveAt(at);
        }
        // RELEASE: a held critter is let go and startled away from the hand that held it.
        internal static void Release(ValeShared v, Sim r, int s, int i)
        {
            WildsState w = v.Wilds; if (w == null) return;
            int k = Startled(w, s, i);
            if (k < 0 || !w.Startles[k].Held) return;
            double dx = r.World.Hx, dy = r.World.Hy;
            w.Startles[k].Held = false;
            // It flees along the line from the hand to the critter. If the critter's position is
            // unknown, it flees along the resident's heading instead.
            if (At(v, s, i, v.Round, out double x, out double y, out _, out _))
            { dx = x - r.World.X; dy = y - r.World.Y; }
            Startle(v, w, s, i, dx, dy, null, false);
        }

        // ─── soil: live web animals of kind 22 mark the cell under them as turned.
        internal static void TurnSoil(ValeShared v, WildsState w)
        {
            WebState W = w.Web; if (W == null) return;
            for (int i = 0; i < W.Animals.Count; i++)
            {
                WildAnimal a = W.Animals[i];
                if (!a.Alive || a.Kind != 22) continue;
                // The cell index comes from WildWeb.Cell. SoilWork uses Wilds.CellOf instead.
                w.Turned[WildWeb.Cell(a.X, a.Y)] = 1;
            }
        }
        internal static void SoilWork(ValeShared v, WildsState w, WeatherNow now)
        {
            EnsureAnchors(v, w);
            // species 6 enriches and turns the cell under its anchor every round
            for (int i = 0; i < w.Pop[6]; i++)
            {
                int k = BASE[6] + i;
                if (w.AnchorKind[k] == AK_NONE) continue;
                int cell = Wilds.CellOf(w.AnchorX[k], w.AnchorY[k], 16);
                // Species 6 adds 4 to the soil each call, with Sat applied before the cast to
                // byte.
                w.Soil[cell] = (byte)Wilds.Sat(w.Soil[cell] + 4);
                w.Turned[cell] = 1;
            }
            // species 2 enriches its cell on one round in four
            for (int i = 0; i < w.Pop[2]; i++)
            {
                int k = BASE[2] + i;
                if (w.AnchorKind[k] == AK_NONE) continue;
                int cell = Wilds.CellOf(w.AnchorX[k], w.AnchorY[k], 16);
                // The hash is on slot and eco value, so each species 2 slot enriches on about one
                // call in four, on its own set of calls.
                if (Wilds.H(v, (uint)k, (uint)w.Eco) % 4u != 0u) continue;
                w.Soil[cell] = (byte)Wilds.Sat(w.Soil[cell] + 2);
            }
        }

        // ─── BirdTree: the flora index species 7's slot for this eco tick is anchored on, or -1.
        internal static int BirdTree(ValeShared v, WildsState w, long eco)
        {
            int n = w.Pop[7]; if (n <= 0) return -1;
            EnsureAnchors(v, w);
            // Slots take turns by eco value. With 3 birds, eco 0, 1, 2, 3 pick slots 0, 1, 2, 0.
            int i = (int)(eco % n), k = BASE[7] + i;
            if (w.AnchorKind[k] != AK_FLORA || w.AnchorIdx[k] < 0 || w.AnchorIdx[k] >= w.Flora.Count) return -1;
            return w.AnchorIdx[k];
        }
        #region helpers
        // triangle wave in *time*: 0 → 1 → 0 over each unit.
        static double Tri(double u) { double f = u - System.Math.Floor(u); return 1 - System.Math.Abs(2 * f - 1); }
        #endregion
        // AT(): the pure reader. A held critter is in the hand; a perched one rests at its seat;
        // a followed one wobbles around its companion, the rest around their anchor. A startled
        // one is pushed away along its direction, easing in and out.
        public static bool At(ValeShared v, int s, int i, double t, out double x, out double y, out double z, out int state)
        {
            x = y = z = 0; state = 0;
            WildsState w = v != null ? v.Wilds : null;
            // A slot index at or above the cap is rejected here. Slots at or above Pop are
            // rejected further down, unless the critter is a companion or docked.
            if (w == null || s < 0 || s >= 9 || i < 0 || i >= WildsTune.POP_CAP[s]) return false;
            int k = BASE[s] + i;
            uint h = Wilds.H(v, 3095u, (uint)k);
            // Two fixed per-slot values in [0, 1) come from the hash: seed shifts the phase and
            // rate scales the amplitude.
            double seed = (h & 0xffff) / 65536.0, rate = ((h >> 16) & 0xffff) / 65536.0;

            int startled = Startled(w, s, i);
            if (startled >= 0 && w.Startles[startled].Held)
            {
                // A held critter whose holder is absent is reported as not present at all.
                if (!BuddyAt(v, w.Startles[startled].By, out double hx, out double hy, out double hdx, out double hdy)) return false;
                x = hx + hdx * 0.55 / v.Span; y = hy + hdy * 0.55 / v.Span; z = 0.8; state = 4; return true;
            }

            int perch = PerchOf(w, s, i), comp = CompanionOf(w, s, i);
            // a companion docks while its occupant sleeps or idles
            string host = perch >= 0 ? w.Perches[perch].Seed : null;
            if (host == null && comp >= 0)
            {
                Sim hs = Resident(v, w.Bonds[comp].Seed);
                // A companion docks only while its resident sleeps or has LastAction 0. This is
                // stricter than Calm, which also accepts act 8.
                if (hs != null && hs.Alive && (Mind.IsAsleep(hs) || hs.LastAction == 0)) host = w.Bonds[comp].Seed;
            }
            if (host != null && BuddyAt(v, host, out double bx, out double by, out double bdx, out double bdy))
            { // docked just behind its occupant; fliers sit higher
              x = bx - bdx * 0.12 / v.Span; y = by - bdy * 0.12 / v.Span;
              z = Species.Flies(s) ? 2.35 : 1.45; state = 1; return true; }

            double ax, ay; bool followed = false;
            if (comp >= 0 && BuddyAt(v, w.Bonds[comp].Seed, out double fx, out double fy, out _, out _))
            {
                ax = fx; ay = fy; followed = true;
            }
            else
            {
                // A companion still follows its resident even when its slot is above the current
                // Pop.
                if (i >= w.Pop[s]) return false;
                EnsureAnchors(v, w);
                if (w.AnchorKind[k] == AK_NONE) return false;
                ax = w.AnchorX[k]; ay = w.AnchorY[k];
            }
            double turn = v.Span;
            switch (s)
            {
                case 0: case 1: // flutter around the anchor
                {
                    // The phase offset of 0.25 on y traces a diamond loop rather than a line.
                    double st = t / 48.0 + seed, amp = (0.9 + 0.5 * rate) * (followed ? 1.4 : 1.0);
                    x = ax + (Tri(st) * 2 - 1) * amp / turn;
                    y = ay + (Tri(st + 0.25) * 2 - 1) * amp * 0.8 / turn;
                    z = 1.3 + 0.8 * rate + 0.3 * Tri(st * 3);
                    break;
                }
                case 4:
                {
                    double st = t / 90.0 + seed, amp = 1.4 + 1.0 * rate;
                    x = ax + (Tri(st) * 2 - 1) * amp / turn;
                    y = ay + (Tri(st * 0.7 + 0.25) * 2 - 1) * amp / turn;
                    z = 0.6 + 1.0 * Tri(st * 1.3 + rate); break;
                }
                case 7: // swoops its loiter spot
                {
                    double st = t / 160.0 + seed, amp = followed ? 1.6 : 1.0;
                    x = ax + (Tri(st) * 2 - 1) * amp / turn;
                    y = ay + (Tri(st + 0.25) * 2 - 1) * amp * 0.8 / turn;
                    // Without parentheses this reads followed ? 2.6 : (3.6 + ...), so the bob
                    // applies only when the bird is not followed.
                    z = followed ? 2.6 : 3.6 + 0.4 * Tri(st * 2); break;
                }
                case 3: // one hop every 30 ticks between seeded points around the anchor, 8 ticks in the air
                {
                    // For example, t = 65 gives N = 2 and frac = (65 - 60) / 8 = 0.625, so the hop
                    // is in the air. From t = 68 on it sits at the next point.
                    long N = (long)System.Math.Floor(t / 30.0); double frac = (t - N * 30.0) / 8.0; if (frac > 1) frac = 1; if (frac < 0) frac = 0;
                    HopPoint(v, k, N, ax, ay, out double ox1, out double oy1); HopPoint(v, k, N + 1, ax, ay, out double ox2, out double oy2);
                    x = ox1 + (ox2 - ox1) * frac; y = oy1 + (oy2 - oy1) * frac;
                    // Tri peaks at 0.5, so the height reaches 0.7 halfway through the hop.
                    z = frac < 1 ? 0.7 * Tri(frac) : 0; break; // 0.7 at the apex
                }
                case 2:
                {
                    double st = t / 220.0 + seed, amp = 0.5 + 0.4 * rate;
                    x = ax + (Tri(st) * 2 - 1) * amp / turn;
                    y = ay + (Tri(st + 0.25) * 2 - 1) * amp / turn;
                    z = 0; break;
                }
                case 5:
                {
                    double st = t / 700.0 + seed, amp = 0.35;
                    x = ax + (Tri(st) * 2 - 1) * amp / turn;
                    y = ay + (Tri(st + 0.25) * 2 - 1) * amp / turn;
                    z = 0; break;
                }
                case 6:
                {
                    double st = t / 320.0 + seed, amp = 0.25;
                    x = ax + (Tri(st) * 2 - 1) * amp / turn;
                    y = ay + (Tri(st + 0.25) * 2 - 1) * amp / turn;
                    z = 0; break;
                }
                case 8:
                {
                    double st = t / 150.0 + seed, amp = 1.0 + 0.6 * rate;
                    x = ax + (Tri(st) * 2 - 1) * amp / turn;
                    y = ay + (Tri(st + 0.25) * 2 - 1) * amp * 0.7 / turn;
                    z = 0; break;
                }
                default:
                    return false;
            }
            if (followed)
            {
                // Followed species 7 keeps its own height. Other fliers are set to 1.6 and walkers
                // to 0.
                if (s != 7) z = Species.Flies(s) ? 1.6 : 0;
                state = 2;
            }
            if (startled >= 0)
            {
                CritterStartle S = w.Startles[startled];
                // For example, with 36 rounds left, fade is 0. With 0 left, fade is 1.
                double fade = 1.0 - (S.Until - t) / 36.0;
                if (fade < 0) fade = 0;
                if (fade > 1) fade = 1;
                // It peaks at fade 0.2, which puts the critter 5 tiles along its direction, and
                // returns by fade 1.
                double away = fade < 0.2 ? fade / 0.2 : 1.0 - (fade - 0.2) / 0.8; // eases in, eases out
                x += S.Dx * 5.0 * away / turn; y += S.Dy * 5.0 * away / turn;
                if (Species.Flies(s)) z += 1.2 * away; // fliers climb as they go
                state = 3;
            }
            // The offset and startle push can cross a wall, so the final position is clamped.
            x = World2D.ClampWall(x); y = World2D.ClampWall(y);
            return true;
        }

        // a seeded hop target around the anchor: one of 16 directions, 0.4 to 2.2 tiles out.
        static void HopPoint(ValeShared v, int k, long n, double ax, double ay, out double x, out double y)
        {
            uint h = Wilds.H(v, (uint)(k * 977 + 1035), (uint)n);
            int d = (int)h & 15;
            // The hop length is 0.4 to 2.2 tiles, converted to world units by Span.
            double len = (0.4 + Wilds.U01(Rng.Fmix32(h)) * 1.8) / v.Span;
            x = ax + Weather.DirX(d) * len; y = ay + Weather.DirY(d) * len;
        }
        static Sim Resident(ValeShared v, string seed)
        {
            if (seed == null) return null;
            for (int i = 0; i < v.Residents.Count; i++) { Sim r = v.Residents[i]; if (r != null && r.GenomeSeed == seed) return r; }
            return null;
        }
        // a resident's position and heading, from the snapshot when there is one.
        static bool BuddyAt(ValeShared v, string seed, out double x, out double y, out double hx, out double hy)
        {
            x = y = 0; hx = 0; hy = 1;
            if (seed == null) return false;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i]; if (r == null || r.GenomeSeed != seed || r.World == null) continue;
                if (v.Snap != null && v.Snap.Length == v.Residents.Count && v.Snap[i] != null)
                { NeighbourSnap S = v.Snap[i]; x = S.X; y = S.Y; hx = S.Hx; hy = S.Hy; }
                else { x = r.World.X; y = r.World.Y; hx = r.World.Hx; hy = r.World.Hy; }
                return true;
            }
            return false;
        }

        public static int Nearest(ValeShared v, double x, double y, double maxU, int mask, long t, out int s, out int i)
        {
            s = -1; i = -1; WildsState w = v != null ? v.Wilds : null;
            if (w == null) return -1;
            // Any hit must lie within maxU. With <= the later critter wins a tie.
            double best = maxU;
            int k0 = -1;
            for (int kind = 0; kind < 9; kind++)
            {
                if ((mask & (1 << kind)) == 0) continue;
                for (int k = 0; k < w.Pop[kind]; k++)
                    if (At(v, kind, k, t, out double cx, out double cy, out _, out int st) && st == 0)
                    { double d = World2D.DistU(v.Span, x, y, cx, cy); if (d <= best) { best = d; s = kind; i = k; k0 = BASE[kind] + k; } }
            }
            return k0;
        }
    }
}
