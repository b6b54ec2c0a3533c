/*
 * Runs germ spread within a vale and reports on it. Seed plants a strain in one host. Round does
 * one pass: it closes out dead hosts, lets GermEnv decay and shed, then clears the static CATCHES
 * queue, which Contact, GermEnv exposure and the wild step may fill, and applies each queued catch
 * as an infection. After that, Round recounts current hosts per strain, stamps extinctions and, on
 * every thousandth tick, prunes old records. Mutate derives a possibly altered genome from one
 * hash, and Report summarises prevalence and living strains.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public static class Germ
    {
        /// <summary>
        /// Returns null with no effect when either argument is null, the vale is not a body vale or
        /// germs are ablated. Otherwise the strain is found or added as a root (parent 0). The
        /// record is returned even when Immune.Infect refuses the host; in that case no counter
        /// moves.
        /// </summary>
        public static StrainRec Seed(ValeShared v, Sim host, Strain g, int load)
        {
            if (v == null || host == null || !v.BodyVale || Ablation.NoGerms)
                return null;

            // The table is created lazily, so the first seed in a vale also starts its germ
            // bookkeeping.
            if (v.Germs == null)
                v.Germs = new GermTable();

            var T = v.Germs;
            var rec = T.FindOrAdd(g, 0, v.Tick);
            if (Immune.Infect(host, rec.Id, rec.G, load))
            {
                rec.InfEver++;
                rec.HostsNow++;
                T.Catches++;
            }

            return rec;
        }

        /// <summary>
        /// Everything comes from one hash. The low 10 bits (0..1023) must fall below s.Mut, so Mut
        /// 10 mutates about 10 times in 1024. The rest picks one of four kinds of change in shares
        /// of 70, 25, 3 and 2 out of 100. m is s on the early exit and the clamped candidate
        /// otherwise, and true is returned only if that candidate differs from s.
        /// </summary>
        public static bool Mutate(Strain s, ulong h, out Strain m)
        {
            m = s;
            if ((int)(h & 1023UL) >= s.Mut)
                return false;

            // Each later choice divides u by the range it used, so successive draws read different
            // digits of the hash.
            var u = h >> 10;

            int knob = (int)(u % 100UL);
            u /= 100UL;

            // Knob 0..69 flips one of the 16 signature bits; the mask keeps Sig inside 16 bits.
            if (knob < 70)
                m.Sig = (s.Sig ^ (1 << (int)(u % 16UL))) & 0xFFFF;
            else if (knob < 95)
            {
                // Knob 70..94 nudges one of six traits by a step of 1..8, in a direction taken
                // from the next bit of u.
                int which = (int)(u % 6UL);
                u /= 6UL;

                int step = 1 + (int)(u % 8UL);
                u /= 8UL;

                int sgn = (u & 1UL) == 0UL ? 1 : -1;

                switch (which)
                {
                    case 0: m.Rep = Nudge(s.Rep, step, sgn); break;
                    case 1: m.Vir = Nudge(s.Vir, step, sgn); break;
                    case 2: m.Tox = Nudge(s.Tox, step, sgn); break;
                    case 3: m.Shed = Nudge(s.Shed, step, sgn); break;
                    case 4: m.Pers = Nudge(s.Pers, step, sgn); break;
                    default: m.Warm = Nudge(s.Warm, step, sgn); break;
                }
            }
            else if (knob < 98)
            {
                // Knob 95..97 toggles one route bit. A strain counts as web when it uses a bit
                // above the low four or has any Res. Web strains pick from WEB_ROUTE_BITS, the
                // others from bits 0..3.
                bool web = s.Route > 15 || s.Res != 0;

                int bit = web
                    ? WEB_ROUTE_BITS[(int)(u % 7UL)]
                    : (int)(u % 4UL);

                int nr = s.Route ^ (1 << bit);
                // Removing the only route bit would leave none, so the next candidate bit is added
                // instead: a non-web Route 2 drawing bit 1 gives 0, so bit 2 is ORed in for 6.
                if (nr == 0)
                    nr = (s.Route ^ (1 << (web
                        ? WEB_ROUTE_BITS[((int)(u % 7UL) + 1) % 7]
                        : (bit + 1) % 4))) | s.Route;

                // The mask clears bit 4 (value 16) for web strains and every bit above bit 3 for
                // the rest, so this branch never sets bit 4.
                m.Route = nr & (web ? 239 : 15);
            }
            else
            {
                // Knob 98..99: a web strain with an even u changes Res; any other strain redraws
                // Trop.
                bool web = s.Route > 15 || s.Res != 0;

                if (web && (u & 1UL) == 0UL)
                {
                    var v2 = u >> 1;
                    int which = (int)(v2 % 3UL);
                    v2 /= 3UL;

                    // which 0 steps the low three bits of Res by one and reflects at the ends, so
                    // -1 becomes 1 and 8 becomes 6. which 1 toggles bit 3 or bit 4. which 2
                    // replaces the bits above bit 4 with a value 0..7 and keeps the low five.
                    if (which == 0)
                    {
                        int nb = (s.Res & 7) + ((v2 & 1UL) == 0UL ? 1 : -1);
                        if (nb < 0) nb = 1;
                        if (nb > 7) nb = 6;
                        m.Res = (s.Res & ~7) | nb;
                    }
                    else if (which == 1)
                        m.Res = s.Res ^ ((v2 & 1UL) == 0UL ? 8 : 16);
                    else
                        m.Res = (s.Res & 31) | ((int)(v2 % 8UL) << 5);
                }
                else
                {
                    // n is 0..15, and values at or above the current Trop shift up by one, so the
                    // draw always differs from the old Trop: Trop 5 with n 5 gives 6, and with n 4
                    // gives 4.
                    int n = (int)(u % 16UL);
                    m.Trop = (n >= s.Trop) ? n + 1 : n;
                }
            }

            // Clamping can undo a change at a bound, which is why the result is compared with s
            // and not assumed changed.
            m = m.Clamped();
            return !m.Same(s);
        }

        /// <summary>
        /// Adds step*sign; if that leaves 0..255 it subtracts instead, then clamps. For v 3, step
        /// 5, sign -1: -2 is out, so the result is 8. For v 250, step 8, sign +1: 258 is out, so
        /// the result is 242.
        /// </summary>
        private static int Nudge(int v, int step, int sign)
        {
            int mag = step * sign;
            int w = v + mag;

            if (w < 0 || w > 255)
                w = v - mag;
            if (w < 0)
                return 0;
            return w > 255 ? 255 : w;
        }

        /// <summary>
        /// Does nothing without a germ table. n is read once, so residents added during the round
        /// are not visited. Queued catches hold resident indices, so residents must keep their
        /// positions until the catches are applied.
        /// </summary>
        public static void Round(ValeShared v)
        {
            var T = v.Germs;
            if (T == null)
                return;

            int n = v.Residents.Count;

            for (int i = 0; i < n; i++)
            {
                var b = v.Residents[i];
                var ib = Immune.Of(b);
                // Only dead residents whose immune life is not yet Closed are handled, and Closed
                // is set first, so each death is counted in one round only.
                if (b == null || ib == null || b.Alive || ib.Closed)
                    continue;

                ib.Closed = true;
                int cause = Immune.StrainOfCause(b.DeathCause);
                // Every infection the dead host still carried ends here and is counted both in the
                // table total and on its strain.
                foreach (var inf in ib.Inf)
                {
                    if (inf == null)
                        continue;
                    T.Ended++;
                    var er = T.ById(inf.Id);
                    if (er != null)
                        er.Ended++;
                }
                // A negative cause means no strain is blamed, so no strain death or stage is
                // recorded.
                if (cause < 0)
                    continue;

                var dr = T.ById(cause);
                if (dr != null)
                    dr.DeathsEver++;

                // Age falls into one of seven lifespan stages: age 50 of a lifespan of 100 gives
                // floor(3.5) = 3, ages past the lifespan are capped at 6, and a lifespan of zero
                // or less goes to stage 0.
                int stage = b.Lifespan > 0
                    ? (int)Math.Min(6.0, Math.Floor(Body.Age(b) / b.Lifespan * 7.0))
                    : 0;
                if (stage >= 0 && stage < T.DeathStage.Length)
                    T.DeathStage[stage]++;
                // The starving tally tests fixed chemical slots against 10 and is independent of
                // the stage tally.
                if (b.Chem[24] < 10f && (double)b.Chem[46] + b.Chem[207] < 10.0)
                    T.DeathStarving++;
            }

            GermEnv.Decay(v, T);
            GermEnv.Shed(v, T, n);

            // The static queue is emptied after decay and shedding and before Contact, exposure
            // and the wild step run, so catches left from another round or vale are never applied
            // here.
            CATCHES.Clear();

            // Contact is skipped when no living resident carries an infection, since it only
            // spreads from carriers.
            bool anyInfected = false;
            for (int k = 0; k < n; k++)
            {
                var ik = Immune.Of(v.Residents[k]);
                if (ik != null && v.Residents[k].Alive && ik.InfectionCount > 0)
                {
                    anyInfected = true;
                    break;
                }
            }
            if (anyInfected)
                Contact(v, T, n);

            GermEnv.Expose(v, T, n);
            GermEnv.StepWild(v, T, n);

            for (int t = 0; t < CATCHES.Count; t++)
            {
                var ev = CATCHES[t];
                var s2 = v.Residents[ev.To];
                StrainRec rec;
                // Route 16 marks a spillover. The genome is found or added as a root, and it is
                // flagged Wild only if this call created it, which shows as an id at or past the
                // NextId read just before.
                if (ev.Route == 16)
                {
                    int before = T.NextId;
                    rec = T.FindOrAdd(ev.G, 0, v.Tick);
                    if (rec.Id >= before)
                        rec.Wild = true;
                }
                else
                {
                    // A mutant catch becomes a child record of its source strain. A plain catch
                    // reuses the source record, or falls back to a root record for the genome if
                    // that strain is missing or no longer alive.
                    rec = ev.Mutant
                        ? T.FindOrAdd(ev.G, ev.Parent, v.Tick)
                        : T.ById(ev.Parent);

                    if (rec == null || !rec.Alive)
                        rec = T.FindOrAdd(ev.G, 0, v.Tick);
                }

                // A host that already carries the resolved id is skipped, which also drops
                // separate catches that end at the same record.
                if (Immune.Of(s2).Find(rec.Id) != null)
                    continue;

                // Queued catches infect with a fixed load of 1000. HostsNow is left alone here
                // because it is recounted below.
                if (Immune.Infect(s2, rec.Id, rec.G, 1000))
                {
                    rec.InfEver++;
                    T.Catches++;
                    if (ev.Mutant)
                        T.Mutants++;

                    if (ev.Route == 16)
                        T.Spillovers++;
                    else
                        T.ByRoute[RouteIndex(ev.Route)]++;
                }
                else
                {
                    T.SlotFails++;
                    // Only the first 64 failures are traced, while SlotFails keeps counting.
                    if (T.SlotFails <= 64)
                        v.Trace(
                            "germs: " + Short(s2.GenomeSeed) +
                            " could not take strain " + JsNum.IntStr(rec.Id) +
                            " -- four infections hold its tissue");
                }
            }

            // A living resident whose last action is 7 tops up its young's immune state when the
            // young is alive, at life stage 0 or 1, and within distance 3.
            for (int j = 0; j < n; j++)
            {
                var a = v.Residents[j];
                if (a == null || !a.Alive || a.Body == null)
                    continue;
                if (a.LastAction != 7 || a.YoungSeed == null)
                    continue;

                var c = Link.ResidentBySeed(v, a.YoungSeed);
                if (c == null || !c.Alive || c.Body == null)
                    continue;
                if (c.LifeStageIdx > 1)
                    continue;
                if (a.World == null || c.World == null)
                    continue;
                if (World2D.DistU(v.Span, a.World.X, a.World.Y, c.World.X, c.World.Y) > 3.0)
                    continue;

                Immune.TendTopUp(a, c);
            }

            // HostsNow is rebuilt from scratch from the infections of living residents, replacing
            // the increments made in Seed.
            for (int i = 0; i < T.Strains.Count; i++)
                T.Strains[i].HostsNow = 0;

            for (int i = 0; i < n; i++)
            {
                var b = v.Residents[i];
                var ib = Immune.Of(b);
                if (b == null || ib == null || !b.Alive)
                    continue;

                foreach (var inf in ib.Inf)
                {
                    if (inf == null)
                        continue;
                    var sr = T.ById(inf.Id);
                    if (sr != null)
                        sr.HostsNow++;
                }
            }

            // A living strain with no host, and not reported by GermEnv.Holds, gets this tick as
            // its extinction time. Forget then runs once if any strain was stamped.
            bool ended = false;
            for (int i = 0; i < T.Strains.Count; i++)
            {
                var sr = T.Strains[i];
                if (!sr.Alive || sr.HostsNow != 0 || GermEnv.Holds(T, sr.Id))
                    continue;

                sr.Extinct = v.Tick;
                ended = true;
            }
            if (ended)
                T.Forget();

            // Pruning runs on ticks that are multiples of 1000, after extinctions have been
            // stamped.
            if (v.Tick % 1000L == 0L)
                Prune(v, T);
        }

        /// <summary>
        /// Tests each ordered pair: a is an infected living resident, b is any other living
        /// resident, both have a world position, and they are less than 3 apart. For each such pair
        /// it may queue one catch per strain of a. The work grows with the square of n.
        /// </summary>
        private static void Contact(ValeShared v, GermTable T, int n)
        {
            var vs = GermRng.SeedOf(v.Seed);

            for (int i = 0; i < n; i++)
            {
                var a = v.Residents[i];
                var ia = Immune.Of(a);
                if (a == null || ia == null || !a.Alive || a.World == null)
                    continue;
                if (ia.InfectionCount == 0)
                    continue;

                for (int j = 0; j < n; j++)
                {
                    if (j == i)
                        continue;
                    var b = v.Residents[j];
                    var ib = Immune.Of(b);
                    if (b == null || ib == null || !b.Alive || b.World == null)
                        continue;

                    double d = World2D.DistU(v.Span, a.World.X, a.World.Y, b.World.X, b.World.Y);
                    if (d >= 3.0)
                        continue;

                    // Proximity falls linearly from 1024 at distance 0 to 0 at distance 3;
                    // distance 1.5 gives 512.
                    long prox = (long)Math.Floor((1.0 - d / 3.0) * 1024.0);
                    if (prox <= 0)
                        continue;

                    bool touched = Touch(v, i, j, a, b);
                    // Pairs that Touch reports as in contact get double the dose.
                    int clump = touched ? 2 : 1;

                    // b's body sets a susceptibility scale of 1536 - 1024*Eff, floored at 512. Eff
                    // 0.5 gives 1024, and Eff 1.0 or more gives 512.
                    long swSus = 1536L - (long)Math.Floor(Body.Eff(b, 11) * 1024.0);
                    if (swSus < 512L)
                        swSus = 512L;

                    foreach (var inf in ia.Inf)
                    {
                        // Only strains with route bit 0 and a nonzero shed spread by contact, and
                        // only to a b that does not already carry the strain.
                        if (inf == null || (inf.G.Route & 1) == 0 || inf.G.Shed == 0)
                            continue;
                        if (ib.Find(inf.Id) != null)
                            continue;

                        // The neutralisation value is shifted down 16 bits onto a 0..1024 scale.
                        // Susceptibility is 1024 minus that value (res*1024/1024 is just res),
                        // zero at 1024 or more, and then scaled by the body term.
                        long res = Immune.NeutralQ(ib, inf.G.Sig) >> 16;
                        long susc = res >= 1024L ? 0L : 1024L - res * 1024L / 1024L;
                        susc = susc * swSus / 1024L;
                        if (susc <= 0L)
                            continue;

                        // The dose is a chance out of 2^24 = 16777216. Shed 100, load 1000,
                        // proximity 1024, no touch and susceptibility 1024 give 26317, about
                        // 0.16%. A dose of 2^24 or more always passes.
                        long dose = (long)inf.G.Shed * inf.Load * prox * clump * susc / 3984375L;
                        if (dose <= 0L)
                            continue;

                        // The roll is keyed by vale seed, tick, route 1, the pair and the strain
                        // id with a last argument of 0. Queue's mutation draw uses 1 there, so the
                        // two come from different inputs.
                        ulong hh = GermRng.H(vs, v.Tick, 1, i, j, inf.Id, 0);
                        if (dose >= 16777216L || (long)(hh & 16777215UL) < dose)
                            Queue(vs, v.Tick, 1, i, j, inf.Id, inf.G);
                    }
                }
            }
        }

        /// <summary>
        /// Maps routes 8, 4 and 2 to ByRoute slots 3, 2 and 1. Every other value, including contact
        /// route 1, goes to slot 0.
        /// </summary>
        internal static int RouteIndex(int route)
        {
            switch (route)
            {
                case 8: return 3;
                case 4: return 2;
                case 2: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Uses the same susceptibility formula that Contact computes inline: 1024 minus the
        /// neutralisation value (zero once it reaches 1024), times the body scale over 1024.
        /// </summary>
        internal static long SuscQ(Sim b, ImmuneLife ib, int sig)
        {
            long wz = 1536L - (long)Math.Floor(Body.Eff(b, 11) * 1024.0);
            if (wz < 512L)
                wz = 512L;

            long res = Immune.NeutralQ(ib, sig) >> 16;
            long s = res >= 1024L ? 0L : 1024L - res * 1024L / 1024L;
            return s * wz / 1024L;
        }

        /// <summary>
        /// The mutation is drawn before the duplicate check. A pending catch for the same host with
        /// the same parent id drops this one, and so does a pending mutant with an identical
        /// genome. The first entry wins, so in Contact lower source indices queue first.
        /// </summary>
        internal static void Queue(ulong vs, long tick, int route, int src, int j, int id, Strain g)
        {
            bool mu = Mutate(g, GermRng.H(vs, tick, route, src, j, id, 1), out var gMut);
            foreach (var e in CATCHES)
            {
                if (e.To != j)
                    continue;
                if (e.Parent == id || (mu && e.Mutant && e.G.Same(gMut)))
                    return;
            }

            CATCHES.Add(new Catch
            {
                To = j,
                Parent = id,
                Route = route,
                G = mu ? gMut : g,
                Mutant = mu,
            });
        }

        /// <summary>
        /// True when either resident's last action is 7, 6 or 9, or when both are asleep in the
        /// snapshot (indices checked against its length). It is also true when a link or a bout
        /// joins their genome seeds, in either order.
        /// </summary>
        private static bool Touch(ValeShared v, int i, int j, Sim a, Sim b)
        {
            if (a.LastAction == 7 || b.LastAction == 7)
                return true;
            if (a.LastAction == 6 || b.LastAction == 6)
                return true;
            if (a.LastAction == 9 || b.LastAction == 9)
                return true;
            if (i < v.Snap.Length && j < v.Snap.Length && v.Snap[i].Asleep && v.Snap[j].Asleep)
                return true;

            if (v.Links != null)
                foreach (var l in v.Links)
                    if ((l.A == a.GenomeSeed && l.B == b.GenomeSeed)
                        || (l.A == b.GenomeSeed && l.B == a.GenomeSeed))
                        return true;

            if (v.Bouts != null)
                foreach (var h in v.Bouts)
                    if ((h.A == a.GenomeSeed && h.B == b.GenomeSeed)
                        || (h.A == b.GenomeSeed && h.B == a.GenomeSeed))
                        return true;

            return false;
        }

        /// <summary>
        /// Forget shells whose lineage has been gone a while.
        /// </summary>
        private static void Prune(ValeShared v, GermTable T)
        {
            // Collects each alive strain and all its ancestors by following Parent. keep.Add
            // returning false stops a walk at a chain already visited, and the guard caps any walk
            // at 100000 steps.
            var keep = new HashSet<int>();
            foreach (var r in T.Strains)
            {
                if (!r.Alive)
                    continue;

                int id = r.Id;
                int guard = 0;
                while (id > 0 && guard++ < 100000 && keep.Add(id))
                {
                    var rec = T.ById(id);
                    id = rec != null ? rec.Parent : 0;
                }
            }

            // Walking backwards lets RemoveAt run without skipping the record that follows.
            for (int i = T.Strains.Count - 1; i >= 0; i--)
            {
                var r = T.Strains[i];
                if (r.Alive || keep.Contains(r.Id))
                    continue;
                // A record is removed only after at least 20000 ticks of extinction and only if no
                // resident still holds it.
                if (v.Tick - r.Extinct < 20000L)
                    continue;

                bool held = false;
                foreach (var b in v.Residents)
                {
                    var ib = Immune.Of(b);
                    if (ib != null && ib.Find(r.Id) != null)
                    {
                        held = true;
                        break;
                    }
                }
                if (held)
                    continue;

                T.Strains.RemoveAt(i);
                T.Pruned++;
            }
        }

        private static string Short(string s)
        {
            // First eight characters for trace text. Shorter strings come back whole, and null
            // becomes "?".
            return s == null || s.Length < 8 ? (s ?? "?") : s.Substring(0, 8);
        }

        /// <summary>
        /// Always returns a report, which stays empty for a null vale. Sick means a total load
        /// above 10000. Prevalences are shares of living residents and are 0 when none are alive.
        /// </summary>
        public static GermReport Report(ValeShared v)
        {
            var g = new GermReport();
            if (v == null)
                return g;

            foreach (var b in v.Residents)
            {
                if (b == null || !b.Alive)
                    continue;
                g.Alive++;
                var ib = Immune.Of(b);
                if (ib != null && ib.InfectionCount > 0)
                    g.Infected++;
                if (ib != null && ib.TotalLoad > 10000L)
                    g.Sick++;
            }
            g.Prevalence = g.Alive > 0 ? (double)g.Infected / g.Alive : 0.0;
            g.SickPrevalence = g.Alive > 0 ? (double)g.Sick / g.Alive : 0.0;

            var T = v.Germs;
            if (T == null)
                return g;

            // NextId - 1 is reported as the number of strains ever made, so pruned strains still
            // count.
            g.StrainsEver = T.NextId - 1;
            g.Spillovers = T.Spillovers;
            g.WildStrains = T.Wild.Count;
            g.Catches = T.Catches;
            g.Mutants = T.Mutants;
            g.SlotFails = T.SlotFails;
            g.Pruned = T.Pruned;
            foreach (var r in T.Strains)
            {
                if (!r.Alive)
                    continue;
                g.StrainsAlive++;
                g.Living.Add(new GermReport.Row
                {
                    Id = r.Id,
                    Parent = r.Parent,
                    Hosts = r.HostsNow,
                    InfEver = r.InfEver,
                    Deaths = r.DeathsEver,
                    Route = r.G.Route,
                    Vir = r.G.Vir,
                    Rep = r.G.Rep,
                    Shed = r.G.Shed,
                    Tox = r.G.Tox,
                    Warm = r.G.Warm,
                    Trop = r.G.Trop,
                    Sig = r.G.Sig,
                    Born = r.Born,
                    Genome = r.G.Hex(),
                    Wild = r.Wild,
                });
            }
            return g;
        }

        // ------------------------------------------------------------
        //  The queue and the tie-break
        // ------------------------------------------------------------

        internal sealed class Catch
        {
            /// <summary>
            /// Index into v.Residents of the host to infect.
            /// </summary>
            public int To;
            /// <summary>
            /// Id of the source strain. The route 16 path ignores it when the catch is applied.
            /// </summary>
            public int Parent;
            public int Route;
            public Strain G;
            /// <summary>
            /// Whether G is a mutated copy of the source genome.
            /// </summary>
            public bool Mutant;
        }

        /// <summary>
        /// Route bits a web strain may toggle; bit 4 (value 16) is left out.
        /// </summary>
        private static readonly int[] WEB_ROUTE_BITS = { 0, 1, 2, 3, 5, 6, 7 };

        /// <summary>
        /// One static queue shared by all vales, filled and drained within a single Round. Its
        /// entries index that vale's residents.
        /// </summary>
        internal static readonly List<Catch> CATCHES = new List<Catch>();
    }
}
