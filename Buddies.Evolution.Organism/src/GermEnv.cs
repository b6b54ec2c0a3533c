using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // GermEnv: the living environment. Each ground cell and each pond carries the strains its
    // visitors shed, in a fixed number of slots per cell. The wild critters carry strains of their
    // own. The stores decay, are saved and loaded, and expose whoever rests, eats or drinks there.
    public static class GermEnv
    {
        /// <summary>
        /// The natural log of 2 in Q32 fixed point; Fade multiplies a load by it over the half-life
        /// and shifts right by 32 to get the share lost in one tick.
        /// </summary>
        private const long LN2_Q32 = 2977044472L;

        public const int ROUTE_WILD = 16; // the route a strain caught from a wild critter is queued under

        /// <summary>
        /// The critter kinds a wild strain may be bound to; each founding roll picks one of these
        /// five.
        /// </summary>
        private static readonly int[] WILD_KINDS = { 2, 3, 5, 6, 7 };

        // Seeds the wild strains once per vale; a present map is left exactly as it is.
        public static void FoundWild(ValeShared v)
        {
            // Only body vales keep strains; any other vale, or a null one, gets no wild map.
            if (v == null || !v.BodyVale) return;
            if (v.Germs == null) v.Germs = new GermTable();
            GermTable G = v.Germs;
            if (G.Wild.Count > 0) return; // cold-neutral: a present map is left exactly as it is.

            ulong seed = GermRng.SeedOf(v.Seed);
            // The constant salts the hash, so the wild stream stays apart from FoundVale's stream
            // off the same vale seed.
            ulong h = Mix(seed ^ 0x57494C44UL);
            for (int i = 0; i < 3; i++)
            {
                ulong y = Mix(h + (ulong)i * 104729UL);
                // The low bit picks the route (9 or 1) and is then shifted out, so it does not
                // also feed the signature.
                int route = (y & 1) != 0 ? 9 : 1;
                y >>= 1;
                Strain g = Mild(y, (int)(y >> 20) ^ 0x5A5A, route, GermTune.TROP_FOUNDERS[(int)((y >> 40) % 4UL)], 10, 40);
                y = Mix(y);
                // Rep is set again after Mild, so wild strains fall in 90..110 instead of Mild's
                // 70..130; Mut falls in 24..48.
                g.Rep = 90 + (int)(y % 21UL);
                y = Mix(y);
                g.Mut = 24 + (int)(y % 25UL);
                G.Wild.Add(new WildStrain {
                    G = g.Clamped(),
                    Kind = WILD_KINDS[(int)(Mix(y) % (ulong)WILD_KINDS.Length)],
                    PrevQ = 256 + (int)(Mix(y ^ 7UL) % 512UL)
                });
            }
        }

        // Day step: every 2000 ticks each wild strain may flip a signature bit and its prevalence
        // drifts; then residents near a critter of its kind may catch it.
        internal static void StepWild(ValeShared v, GermTable T, int n)
        {
            if (T.Wild.Count == 0) return;
            ulong seed = GermRng.SeedOf(v.Seed);
            // Tick 0 is skipped, so a fresh vale does not drift on its first step.
            if (v.Tick > 0 && v.Tick % 2000 == 0)
            {
                for (int i = 0; i < T.Wild.Count; i++)
                {
                    WildStrain w = T.Wild[i];
                    ulong wr = GermRng.H(seed, v.Tick, ROUTE_WILD, i, 0, 0, 2);
                    if ((wr & 1023UL) < 512)
                    {
                        Strain g = w.G;
                        // The signature stays 16 bits: one bit out of 0..15 flips, then the mask
                        // drops anything above.
                        g.Sig = (g.Sig ^ (1 << (int)((wr >> 10) % 16UL))) & 0xFFFF;
                        w.G = g;
                    }
                    // The drift d is uniform over -96..96. The result is reflected off 64 and
                    // 1024, so 40 becomes 88 and 1100 becomes 948.
                    int d = (int)((wr >> 20) % 193UL) - 96;
                    int q = w.PrevQ + d;
                    w.PrevQ = q < 64 ? 2 * 64 - q
                        : q > 1024 ? 2 * 1024 - q : q;
                }
            }

            WildsState ws = v.Wilds;
            if (ws == null) return;
            for (int ki = 0; ki < T.Wild.Count; ki++)
            {
                WildStrain w = T.Wild[ki];
                int pop = ws.Pop[w.Kind];
                if (pop <= 0) continue;
                for (int j = 0; j < n; j++)
                {
                    // Immune.Of runs before the null check on sim; the order of the checks below
                    // keeps a null sim out of the rest of the loop.
                    Sim sim = v.Residents[j];
                    ImmuneLife ib = Immune.Of(sim);
                    if (sim == null || ib == null || !sim.Alive || sim.World == null) continue;
                    if (!NearCritter(v, ws, w.Kind, pop, sim.World.X, sim.World.Y)) continue;
                    T.WildExposures++;
                    long susc = Germ.SuscQ(sim, ib, w.G.Sig);
                    if (susc <= 0) continue;
                    // The rate is a chance out of 2^24. Scaled by prevalence and by
                    // susceptibility, each over 1024: at PrevQ 1024 and full susceptibility it is
                    // 19000/16777216, about 0.11% a tick.
                    long rate = 19000L * w.PrevQ / 1024 * susc / 1024;
                    if (rate <= 0) continue;
                    if ((long)(GermRng.H(seed, v.Tick, ROUTE_WILD, ki, j, 0, 0) & 0xFFFFFFUL) >= rate) continue;
                    // A strain already held, or already queued this step for this resident under
                    // the wild route, is not queued twice.
                    bool held = false;
                    for (int k = 0; k < ib.Inf.Length; k++)
                        if (ib.Inf[k] != null && ib.Inf[k].G.Same(w.G)) { held = true; break; }
                    if (!held)
                        for (int p = 0; p < Germ.CATCHES.Count; p++)
                            if (Germ.CATCHES[p].To == j && Germ.CATCHES[p].Route == ROUTE_WILD) { held = true; break; }
                    if (!held)
                        Germ.CATCHES.Add(new Germ.Catch { To = j, Parent = 0, Route = ROUTE_WILD, G = w.G, Mutant = false });
                }
            }
        }

        private static bool NearCritter(ValeShared v, WildsState w, int kind, int pop, double x, double y)
        {
            for (int i = 0; i < pop; i++)
            {
                int s = Critters.Slot(kind, i);
                // Slots that fall outside the anchor arrays are skipped rather than read.
                if (s < 0 || s >= w.AnchorX.Length) continue;
                // A resident within 3 world units (in DistU) of any anchor of this kind counts as
                // near.
                if (World2D.DistU(v.Span, x, y, w.AnchorX[s], w.AnchorY[s]) <= 3.0)
                    return true;
            }
            return false;
        }

        internal static void WriteWild(Json.W w, GermTable T)
        {
            // An empty map writes no key at all; ReadWild then has nothing to restore and leaves
            // Wild empty.
            if (T.Wild.Count == 0) return;
            w.Key("wild").Arr();
            for (int i = 0; i < T.Wild.Count; i++)
            {
                WildStrain x = T.Wild[i];
                // Each entry is [kind, prevalence, strain hex], the same order ReadWild reads it
                // back.
                w.Arr().Int(x.Kind).Int(x.PrevQ).Str(x.G.Hex()).EndArr();
            }
            w.EndArr();
        }

        internal static void ReadWild(object src, GermTable T)
        {
            // The old map is dropped first, so a load replaces it rather than merging with it.
            T.Wild.Clear();
            List<object> arr = Json.AsArr(src);
            if (arr == null) return;
            for (int i = 0; i < arr.Count; i++)
            {
                List<object> e = Json.AsArr(arr[i]);
                // Entries that are too short or carry an unparseable strain are skipped, and the
                // rest still load.
                if (e == null || e.Count < 3) continue;
                Strain g;
                if (!Strain.TryParse(e[2] as string, out g)) continue;
                T.Wild.Add(new WildStrain {
                    Kind = Json.ClampInt(e[0], 0, 8),
                    PrevQ = Json.ClampInt(e[1], 0, 1024),
                    G = g
                });
            }
        }

        internal static string WildText(GermTable T)
        {
            if (T.Wild.Count == 0) return "";
            var sb = new System.Text.StringBuilder(T.Wild.Count * 24);
            for (int i = 0; i < T.Wild.Count; i++)
            {
                WildStrain x = T.Wild[i];
                sb.Append(";W").Append(JsNum.IntStr(x.Kind)).Append('/').Append(JsNum.IntStr(x.PrevQ)).Append('/').Append(x.G.Hex());
            }
            return sb.ToString();
        }

        // ---------- the stores ----------

        private static int FindIdx(List<EnvCell> list, int key)
        {
            int lo = 0, hi = list.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1, mk = list[mid].Key;
                if (mk == key) return mid;
                if (mk < key) lo = mid + 1; else hi = mid - 1;
            }
            // When the key is absent this returns the bitwise complement of the insertion point,
            // so the result is always negative and ~result is where the key belongs.
            return ~lo;
        }

        public static EnvCell Find(List<EnvCell> list, int key)
        {
            int i = FindIdx(list, key);
            return i >= 0 ? list[i] : null;
        }

        // Add a shed strain to a cell/pond: one slot per strain (it refreshes), else the emptiest slot,
        // else the weakest — and counted if even that loses. The list stays sorted by key.
        public static void Add(GermTable T, List<EnvCell> list, int key, int slots, int id, Strain g, long amt)
        {
            if (amt <= 0) return;
            int idx = FindIdx(list, key);
            EnvCell cell;
            if (idx >= 0) cell = list[idx];
            else { cell = new EnvCell { Key = key, S = new EnvSlot[slots] }; list.Insert(~idx, cell); }
            int best = -1, weak = -1; long weakest = long.MaxValue;
            for (int i = 0; i < cell.S.Length; i++)
            {
                EnvSlot s = cell.S[i];
                if (s == null) { if (best < 0) best = i; continue; }
                // The same strain id only tops up its own slot and never takes a second one.
                if (s.Id == id) { s.Load += amt; return; }
                if (s.Load < weakest) { weakest = s.Load; weak = i; }
            }
            if (best >= 0) { cell.S[best] = new EnvSlot { Id = id, G = g, Load = amt }; return; }
            // The weakest slot is replaced only if the new load is strictly greater; a tie, or a
            // smaller load, is dropped and counted in EnvDrops.
            if (weak >= 0 && amt > weakest) { cell.S[weak] = new EnvSlot { Id = id, G = g, Load = amt }; return; }
            T.EnvDrops++;
        }

        public static bool Holds(GermTable T, int id)
        {
            foreach (EnvCell c in T.Ground) foreach (EnvSlot s in c.S) if (s != null && s.Id == id) return true;
            foreach (EnvCell c in T.Water) foreach (EnvSlot s in c.S) if (s != null && s.Id == id) return true;
            return false;
        }

        internal static int GroundKey(double x, double y) => Wilds.CellOf(x, y, 16);
        internal static int WaterKey(ValeShared v, double x, double y)
        {
            GroundState G = v.Ground;
            if (G != null && Js.IsFinite(x) && Js.IsFinite(y))
            {
                int gi = World2D.GridIndex(x, y);
                if (gi >= 0 && gi < G.PoolOf.Length && G.PoolOf[gi] >= 0) return G.PoolOf[gi];
            }
            // The 1000 offset puts a fallback key apart from real pool indices, for as long as
            // pools stay below 1000.
            return 1000 + GroundKey(x, y); // no model, no ground under the feet: a far-away cell of its own
        }

        // Decay: per cell-tick, a thinning of each slot's load against its strain's persistence.
        // On dry days the ground store thins twice as fast; the ponds keep twice the half-life.
        internal static void Decay(ValeShared v, GermTable T)
        {
            if (T.Ground.Count == 0 && T.Water.Count == 0) return;
            // When dry the half-life factor is 1/2, so the ground thins twice as fast. Ponds use
            // 4/2, twice the normal half-life.
            bool dry = v.Wilds != null && Wilds.Now(v, v.Wilds).Wet == 0;
            Fade(T.Ground, dry ? 1 : 2, 2);
            Fade(T.Water, 4, 2);
        }
        private static void Fade(List<EnvCell> list, int num, int den)
        {
            // The loop runs backwards so RemoveAt does not shift cells that are still to be
            // visited.
            for (int ci = list.Count - 1; ci >= 0; ci--)
            {
                EnvCell c = list[ci];
                bool any = false;
                for (int i = 0; i < c.S.Length; i++)
                {
                    EnvSlot s = c.S[i];
                    if (s == null) continue;
                    // For example, Pers 20 on normal ground gives 50*21*2/2 = 1050 ticks; a pond
                    // doubles that to 2100.
                    long half = 50L * (1 + s.G.Pers) * num / den;
                    if (half < 1) half = 1;
                    long lost = (long)((ulong)s.Load * ((ulong)LN2_Q32 / (ulong)half) >> 32);
                    // At least 1 is always lost, so even a small load, whose share rounds to zero,
                    // still empties in the end.
                    s.Load -= lost > 0 ? lost : 1;
                    if (s.Load <= 0) c.S[i] = null; else any = true;
                }
                // A cell with no loaded slot is removed, so the stores hold only live cells.
                if (!any) list.RemoveAt(ci);
            }
        }

        // Deposit each resident's shed into the cell it stands in and the pond it drank from or wades in.
        internal static void Shed(ValeShared v, GermTable T, int n)
        {
            for (int j = 0; j < n; j++)
            {
                Sim sim = v.Residents[j];
                ImmuneLife ib = Immune.Of(sim);
                if (sim == null || ib == null || sim.World == null || ib.InfectionCount == 0) continue;
                World w = sim.World;
                int gkey = GroundKey(w.X, w.Y);
                int pkey = -1;
                if (sim.Alive)
                {
                    BodyLife B = sim.Body;
                    if (B != null && B.LastDrink == v.Tick) pkey = B.WaterOk ? WaterKey(v, B.WaterX, B.WaterY) : WaterKey(v, w.X, w.Y);
                    else if (Ground.WadeAt(v, w.X, w.Y) != 0) pkey = WaterKey(v, w.X, w.Y);
                }
                for (int i = 0; i < ib.Inf.Length; i++)
                {
                    Infection inf = ib.Inf[i];
                    if (inf == null || inf.G.Shed == 0) continue;
                    // For example, Shed 100 with Load 255000 deposits 100*255000*1000/255000000 =
                    // 100.
                    long amt = (long)inf.G.Shed * (long)inf.Load * 1000 / 255000000L;
                    // Route bits 2 and 8 reach the ground, which has 2 slots per cell; bit 4
                    // reaches the pond, which has 4.
                    if ((inf.G.Route & 10) != 0) Add(T, T.Ground, gkey, 2, inf.Id, inf.G, amt);
                    if (pkey >= 0 && (inf.G.Route & 4) != 0) Add(T, T.Water, pkey, 4, inf.Id, inf.G, amt);
                }
            }
        }

        // Exposure at the place: every resident standing in a hot cell of strains they do not hold.
        // The ground invites (a rest, a meal), the pond invites (a drink).
        internal static void Expose(ValeShared v, GermTable T, int n)
        {
            if (T.Ground.Count == 0 && T.Water.Count == 0) return;
            ulong seed = GermRng.SeedOf(v.Seed);
            long t = v.Tick;
            for (int j = 0; j < n; j++)
            {
                Sim sim = v.Residents[j];
                ImmuneLife ib = Immune.Of(sim);
                if (sim == null || ib == null || !sim.Alive || sim.World == null) continue;
                World w = sim.World;
                int gkey = GroundKey(w.X, w.Y);
                EnvCell gc = Find(T.Ground, gkey);
                bool ate = ib.AteTick == t;
                // Resting, looking or sleeping triples the ground contact factor, from 512 to
                // 1536.
                bool restful = sim.LastAction == Actions.Rest || sim.LastAction == Actions.LookAt
                    || Mind.IsAsleep(sim);
                if (gc != null)
                {
                    for (int i = 0; i < gc.S.Length; i++)
                    {
                        EnvSlot s = gc.S[i];
                        if (s == null || s.Load <= 0 || ib.Find(s.Id) != null) continue;
                        if ((s.G.Route & 8) != 0) Try(seed, t, 8, gkey, j, sim, ib, s, 512 * (restful ? 3 : 1));
                        if (ate && (s.G.Route & 2) != 0) Try(seed, t, 2, gkey, j, sim, ib, s, 307);
                    }
                }
                BodyLife B = sim.Body;
                if (B != null && B.LastDrink == t)
                {
                    int pkey = B.WaterOk ? WaterKey(v, B.WaterX, B.WaterY) : WaterKey(v, w.X, w.Y);
                    EnvCell pc = Find(T.Water, pkey);
                    if (pc != null)
                        for (int i = 0; i < pc.S.Length; i++)
                        {
                            EnvSlot s = pc.S[i];
                            if (s == null || s.Load <= 0 || ib.Find(s.Id) != null) continue;
                            if ((s.G.Route & 4) != 0) Try(seed, t, 4, pkey, j, sim, ib, s, 2048);
                        }
                }
            }
        }

        // The chance of catching a strain from a store: load × factor, degraded by the host's
        // susceptibility, rolled on a hash salted by route, key, resident and strain.
        private static void Try(ulong vs, long tick, int route, int key, int j,
            Sim b, ImmuneLife ib, EnvSlot s, int factorQ)
        {
            long susc = Germ.SuscQ(b, ib, s.G.Sig);
            if (susc <= 0) return;
            // q is a chance out of 2^24. Load is scaled by the factor and the susceptibility (each
            // over 1024), then by 64*2^20/10^6.
            long q = s.Load * factorQ / 1024 * susc / 1024 * 64 * 1048576 / 1000000;
            if (q <= 0) return;
            ulong r = GermRng.H(vs, tick, route, key, j, s.Id, 0);
            // Once q reaches 2^24 the catch is certain and no roll is made.
            if (q < 16777216L && (long)(r & 0xFFFFFFUL) >= q) return;
            Germ.Queue(vs, tick, route, key, j, s.Id, s.G);
        }

        // ---------- life ----------

        internal static void WriteStores(Json.W w, string key, List<EnvCell> list)
        {
            if (list.Count == 0) return;
            w.Key(key).Arr();
            foreach (EnvCell c in list)
            {
                w.Arr().Int(c.Key);
                foreach (EnvSlot s in c.S)
                    if (s == null) w.Null(); else w.Arr().Int(s.Id).Str(s.G.Hex()).Int(s.Load).EndArr();
                w.EndArr();
            }
            w.EndArr();
        }

        internal static void ReadStores(object src, List<EnvCell> list, int slots)
        {
            list.Clear();
            List<object> arr = Json.AsArr(src);
            if (arr == null) return;
            for (int i = 0; i < arr.Count; i++)
            {
                List<object> e = Json.AsArr(arr[i]);
                if (e == null || e.Count < 1) continue;
                // Each slot entry is [id, strain hex, load], sitting at positions 1..slots after
                // the key.
                var c = new EnvCell { Key = Json.ClampInt(e[0], 0, 1000000), S = new EnvSlot[slots] };
                bool any = false;
                for (int k = 0; k < slots && k + 1 < e.Count; k++)
                {
                    List<object> se = Json.AsArr(e[k + 1]);
                    if (se == null || se.Count < 3) continue;
                    Strain g;
                    if (!Strain.TryParse(se[1] as string, out g)) continue;
                    c.S[k] = new EnvSlot { Id = Json.ClampInt(se[0], 0, 2000000000), G = g, Load = (long)Json.ClampNum(se[2], 0d, 1e17, 0d) };
                    any = true;
                }
                // A cell that loaded no slot is dropped, and a duplicate key keeps only the first.
                // Insertion keeps the list sorted even if the saved order was not.
                if (any && Find(list, c.Key) == null) { int at = FindIdx(list, c.Key); list.Insert(~at, c); }
            }
        }

        // Canonical order: the key, then the slots.
        internal static string StoreText(string tag, List<EnvCell> list)
        {
            if (list.Count == 0) return "";
            var sb = new System.Text.StringBuilder(list.Count * 40);
            foreach (EnvCell c in list)
            {
                sb.Append(';').Append(tag).Append(JsNum.IntStr(c.Key));
                // Every slot writes its '/', even an empty one, so the slot positions stay fixed
                // in the text.
                foreach (EnvSlot s in c.S) { sb.Append('/'); if (s != null) sb.Append(JsNum.IntStr(s.Id)).Append(':').Append(s.G.Hex()).Append(':').Append(JsNum.IntStr(s.Load)); }
            }
            return sb.ToString();
        }

        // ---------- the seams ----------

        // The total load a strain id has across the ground or the water stores.
        public static long EnvLoad(GermTable T, int id, bool water)
        {
            long sum = 0L;
            List<EnvCell> list = water ? T.Water : T.Ground;
            foreach (EnvCell c in list) foreach (EnvSlot s in c.S) if (s != null && s.Id == id) sum += s.Load;
            return sum;
        }

        // ---------- founding ----------

        // SplitMix64 finaliser.
        private static ulong Mix(ulong z)
        {
            z = z + 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        // A strain the founders were living with: their own arrangement, their own kind of route.
        private static Strain Mild(ulong h, int sig, int route, int trop, int virLo, int virSpan)
        {
            ulong r = Mix(h);
            var g = new Strain { Sig = sig & 0xFFFF, Route = route, Trop = trop };
            g.Rep  = 70 + (int)(r % 61UL); r = Mix(r);
            g.Vir  = virLo + (int)(r % (ulong)(virSpan + 1)); r = Mix(r);
            g.Tox  = (int)(r % 25UL); r = Mix(r);
            g.Shed = 60 + (int)(r % 101UL); r = Mix(r);
            g.Pers = 20 + (int)(r % 101UL); r = Mix(r);
            g.Warm = 130 + (int)(r % 11UL); r = Mix(r);
            g.Mut  = 8 + (int)(r % 25UL);
            return g.Clamped();
        }

        // The vale is lived in before the first egg: native strains in the ponds and on the ground
        // by the plants, then the wild ones.
        public static void FoundVale(ValeShared v)
        {
            if (v == null || !v.BodyVale) return;
            if (v.Germs == null) v.Germs = new GermTable();
            GermTable T = v.Germs;
            ulong seed = GermRng.SeedOf(v.Seed);
            ulong h = Mix(seed ^ 0x4655UL);
            int salt = (int)(h & 0xFFFFUL);
            // one nibble pattern per founder
            var pat = new int[] { 0x0000, 0x00FF, 0xFF00, 0x0F0F };
            // The route of each founder; the one on route 4 fills the ponds, the others are placed
            // on ground cells by the plants.
            var froute = new int[] { 9, 10, 4, 8 };
            List<Flora> flora = v.Wilds != null ? v.Wilds.Flora : null;
            for (int i = 0; i < 4; i++)
            {
                Strain g = Mild(h + (ulong)i * 7919UL, salt ^ pat[i], froute[i],
                    GermTune.TROP_FOUNDERS[i], 8, 16);
                // Registers the strain so that the store slots share its id; stores only ever hold
                // registered ids.
                StrainRec rec = T.FindOrAdd(g, 0, v.Tick);
                if (froute[i] == 4)
                {
                    // the ponds: a deep store
                    for (int p = 0, np = Ground.PoolCount(v); p < np && p < 4; p++)
                        Add(T, T.Water, p, 4, rec.Id, rec.G, 300000L);
                }
                else if (flora != null && flora.Count > 0)
                {
                    // a few cells on the ground by the plants
                    for (int k = 0; k < 3; k++)
                    {
                        // The same plant can be picked twice; Add then just tops up the slot
                        // already there.
                        Flora fl = flora[(int)(Mix(h ^ (ulong)(i * 31 + k)) % (ulong)flora.Count)];
                        Add(T, T.Ground, GroundKey(fl.X, fl.Y), 2, rec.Id, rec.G, 300000L);
                    }
                }
            }
            // FoundWild returns at once if wild strains are already present, so founding again
            // leaves them as they are.
            FoundWild(v);
        }

        // ---------- the carried strain ----------

        // The strain a body arrives with half the time. The roll follows the body's genome
        // fingerprint (FNV-1a), never a clock, so the same egg always carries the same strain.
        public static StrainRec Carry(ValeShared v, Sim sim)
        {
            if (v == null || sim == null || !v.BodyVale || sim.Body == null) return null;
            ulong roller = Mix(Rng.Fnv1a("carry:" + sim.GenomeSeed));
            // Half of all genomes carry nothing: the low bit of the hash decides.
            if ((roller & 1UL) != 0) return null;
            // The route always has bit 1 and sometimes bit 8, taken from the next bit of the hash.
            int route = 1 | ((((roller >> 1) & 1UL) != 0) ? 8 : 0);
            Strain g = Mild(roller, (int)(roller >> 16), route,
                GermTune.TROP_FOUNDERS[(int)((roller >> 8) % 4UL)], 8, 8);
            return Germ.Seed(v, sim, g, 5000);
        }

        // ---------- the immigrant ----------

        // A stranger's arrival: its harm record starts clean, and a carrier from elsewhere becomes
        // the yard's holder of each strain it brings.
        public static void Arrived(ValeShared v, Sim sim)
        {
            ImmuneLife ib = Immune.Of(sim);
            if (v == null || ib == null || !v.BodyVale) return;
            ib.Harm.Clear(); // a new yard, a clean slate
            if (ib.InfectionCount == 0) return;
            if (v.Germs == null) v.Germs = new GermTable();
            foreach (Infection inf in ib.Inf)
            {
                if (inf == null) continue;
                StrainRec rec = v.Germs.FindOrAdd(inf.G, 0, v.Tick);
                // The infection takes on the vale's id and strain record, so stores and tallies
                // count it as the same strain.
                inf.Id = rec.Id; inf.G = rec.G; rec.HostsNow++;
            }
        }

        // ---------- the scent answer ----------

        public static int ScentPref(Sim s)
        {
            ImmuneLife ib = Immune.Of(s);
            // A negative PrefCache means not yet computed; the gene scan then runs once and its
            // result is cached.
            if (ib != null && ib.PrefCache >= 0) return ib.PrefCache;
            int p = 0;
            if (s.Genome != null)
                foreach (Gene g in s.Genome.Genes)
                    if (g.Type == GeneType.InitialConcentration && g.Chem == 104)
                    { p = g.Value; break; }
            if (ib != null) ib.PrefCache = p;
            return p;
        }

        /// <summary>Scent answer at the real mating site: positive = scent-attracted, negative = scent-shy, 0 = indifferent.</summary>
        public static int ScentK(Sim chooser, Sim cand)
        {
            if (chooser.Body == null || cand.Body == null) return 0;
            int p = ScentPref(chooser);
            if (p == 0) return 0;
            int[] mm = Immune.Mhc(chooser), mb = Immune.Mhc(cand);
            if (mm.Length == 0 || mb.Length == 0) return 0;
            long hd = 0;
            foreach (int a in mm) foreach (int b in mb) hd += Immune.Popcount(a ^ b);
            // sim2 is the average share of differing bits on a 0..1000 scale (16 bits per entry).
            // The result runs from -p (all alike) to +p (all different) at p = 255.
            long sim2 = hd * 1000L / (16L * mm.Length * mb.Length);
            return (int)(p * (2 * sim2 - 1000) / 255);
        }

    }
}
