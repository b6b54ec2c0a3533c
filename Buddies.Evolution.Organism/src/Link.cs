/*
 * Runs mate choice, linking, breeding and the ledger for the walkers of one shared vale. Each
 * round Sense fills every walker's partner and young signals. Court, as a walker's action, records
 * an ask, and the next round's StepRound answers it, forms links and moves them through their
 * phases. Step then turns finished links into compiles, ends or fails the compiles that are due,
 * ledgers deaths and buries the dead. Per-walker state lives in each Sim's LinkLife, while links,
 * snap, ledger and stats hang off ValeShared. Residents are re-found by seed because removals
 * shift every later index. Every chance is a pure hash of the vale seed, a resident seed and the
 * round, so replaying the same state gives the same outcomes.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // THE LINK -- mates choose, through the world.
    //
    // A walker senses her best partner (mate value weighted by closeness). When within 8 units she asks;
    // the partner answers the next round: bond toward the asker (a gift within 1440 rounds adds 20) must
    // reach 120, then the chance is want x mate value / 65,025, rolled on a hash of the vale seed, the round
    // and the partner's seed -- no Rng stream moves. Yes forms a link; No cools the asker for 480 rounds.
    //
    // THE LIFECYCLE. A link runs a connection phase (30 rounds) and a close phase (48 rounds), then breeds:
    // the carrier compiles a litter bred from both genomes and checked for viability. The compile lasts
    // Lifespan/14 + 2 x the highest expressed-gene count; at its end each viable young has its first
    // execution beside the carrier, and every young, born or not, is ledgered.
    public static class Link
    {
        // --- round predicate salts. Every chance is a hash of pure world state; nothing consumes an Rng stream. ---
        const uint ASK_SALT   = 0x4C1A7E2Bu;
        /// <summary>
        /// YES_SALT feeds the answer roll in both CourtRound and SeeAsk, so the observer sees the
        /// very number that decided the answer for that round and target.
        /// </summary>
        const uint YES_SALT   = 0x2E9B5D13u;
        /// <summary>
        /// FoundLink also uses this salt, with the partner's seed, to pick the link's reaction
        /// index modulo BoutReact.NAMES.Length.
        /// </summary>
        const uint SLOT_SALT  = 0x7D3F1C55u;          // which of the five things a new link is saying

        // Every ask that is answered is shown to the observer, with the terms the round used. Null: nobody is recording.
        public static Action<ValeShared, AskSeen> AskObserver;

        /// <summary>
        /// Turns a half-life into a per-round factor: multiplying by 1 - ln2/hl each round roughly
        /// halves the value every hl rounds. With hl 512 the factor is about 0.99865.
        /// </summary>
        const double LN2 = 0.6931471805599453;

        /// <summary>
        /// The mate salt serves both parent picks; the strings "drift-carrier" and "drift-sire"
        /// passed as the seed keep the two rolls apart within one round.
        /// </summary>
        const uint DRIFT_MATE_SALT = 0xD71F0A01u, DRIFT_DIE_SALT = 0xD71F0A02u;   // synthetic parent picks / a death's heir

        // --- chemical slots ---
        const int CHEM_HUNGER = 16;
        const int CHEM_STRESS = 19;
        const int CHEM_SUGAR = 24;
        const int CHEM_WATER = 25;
        const int CHEM_READY = 33;
        const int CHEM_INJURY = 37;
        const int CHEM_COMPILING = 38;
        const int CHEM_COMPILE_STORE = 39;
        const int CHEM_FAT = 46;
        const int CHEM_AMINO = 47;
        const int CHEM_COMPILE_FAT = 62;
        const int CHEM_COMPILE_AMINO = 63;
        /// <summary>
        /// The infection block runs from slot 80 through 87. Infection sums those slots and caps
        /// the total at 255.
        /// </summary>
        const int CHEM_INFECTION = 80;              // eight slots
        const int INFECTION_SLOTS = 8;

        // --- stimuli ---
        const int STIM_ATTENTION = 1;
        const int STIM_BONDING = 13;
        const int STIM_LINKED = 22;
        const int STIM_FED_YOUNG = 23;
        const int STIM_BIRTH = 24;
        const int STIM_ASKED = 25;
        const int STIM_CARED_FOR = 26;

        /// <summary>
        /// ORGAN_BUDGET keys the organ whose life force is refilled when a compile starts. Compiles
        /// fails the compile once that life force reaches zero.
        /// </summary>
        const int ORGAN_BUDGET = 2;
        /// <summary>
        /// Carry tags: Court only goes on while the walker carries for courting, and Tend only
        /// steers a tend-carried item to the young.
        /// </summary>
        const int CARRY_COURT = 2;
        const int CARRY_TEND = 9;

        /// <summary>
        /// A link starts at PHASE_CONNECT. Advance moves it to CLOSE after 30 rounds and to DONE
        /// after 48 more, and Breed consumes DONE links.
        /// </summary>
        const int PHASE_CONNECT = 1;
        const int PHASE_CLOSE = 2;
        const int PHASE_DONE = 3;

        // ---
        public static LinkLife LifeOf(Sim s)
        {
            // Created on first use. Code that must not create state for a walker reads s.Link
            // directly instead.
            return s.Link ?? (s.Link = new LinkLife());
        }

        public static LinkLedger LedgerOf(ValeShared v)
        {
            // The ledger is created on first use, so a vale with nothing recorded has no ledger.
            // Kinship handles that case separately.
            return v.Ledger ?? (v.Ledger = new LinkLedger());
        }

        public static int GenOf(Sim s)
        {
            // Walkers without a diploid genome count as generation 0.
            return (s == null || s.Diploid == null) ? 0 : s.Diploid.Generation;
        }

        public static void Arrived(ValeShared v, Sim sim, int kind)
        {
            if (v == null || sim == null) return;
            // The genome field holds either the base64 genome text or its hash, depending on
            // whether the vale is operated (see LedgerGenomeText).
            LedgerOf(v).Arrivals.Add(new LedgerArrival { Tick = v.Tick, Id = sim.GenomeSeed, Kind = kind, Genome = sim.Diploid != null ? LedgerGenomeText(v, sim.Diploid) : null });
            v.Event(WalkerEvent.Arrive, sim, null);
        }

        // An unoperated vale ledgers the genome's own text; an operated one ledgers the genome's hash.
        internal static string LedgerGenomeText(ValeShared v, DiploidGenome g)
        {
            if (g == null) return null;
            // IsGenomeHash recognises the hash form later, and LedgerGenome then needs an archive
            // to recover the genome body.
            return (v == null || !v.Operated) ? DiploidCodec.ToBase64(g) : Breeding.GenomeHash(g);
        }

        // First resident carrying this seed, -1 if absent.
        public static int IndexOf(ValeShared v, string seed)
        {
            // Linear scan. Callers use it to re-find a walker after removals, since stored
            // resident indices go stale.
            if (seed == null) return -1;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                if (v.Residents[i] != null && v.Residents[i].GenomeSeed == seed) return i;
            }
            return -1;
        }

        public static void Sense(ValeShared v)
        {
            if (v == null) return;
            SenseLives(v);
        }

        public static void StepRound(ValeShared v)
        {
            // A snap whose length differs from the resident count skips the whole courtship pass.
            // The empty snap left by Bury and Depart is such a case, so asks and link phases wait
            // until the snap matches again.
            if (v == null || v.Snap == null || v.Snap.Length != v.Residents.Count) return;
            CourtRound(v);
        }

        public static void Step(ValeShared v)
        {
            if (v == null) return;
            // Breed runs first, so links that reached DONE in this round's CourtRound start their
            // compiles before Compiles checks deadlines.
            Breed(v);                          // cross links that finished their lifecycle
            Compiles(v);                       // compiles due
            // Must precede BuryDue: burial only considers walkers whose DiedTick this pass has
            // set. Because 600 rounds must pass, no walker is buried in the tick her death is
            // noticed.
            NoticeDeaths(v);
            BuryDue(v);
        }

        // --- NoticeDeaths: a lost compile, the ledgered death, the engine's Die event ---
        static void NoticeDeaths(ValeShared v)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var r = v.Residents[i];
                if (r == null || r.Alive) continue;
                // DiedTick is the mark that prevents a death being ledgered and announced twice.
                if (r.Link != null && r.Link.DiedTick >= 0) continue;     // already noticed
                var L = LifeOf(r);
                L.DiedTick = v.Tick;
                // A carrier dying mid-compile loses the litter. Every held young is ledgered as
                // failed, with no refund and no recovery.
                if (L.Compiling) CompileLost(v, r, L, "the carrier's life ended");
                // Missing values fall back to "?" or -1, so a death row is always written.
                LedgerOf(v).Deaths.Add(new LedgerDeath { Tick = v.Tick, Id = r.GenomeSeed, Cause = r.DeathCause ?? "?",
                    Gen = GenOf(r), Bio = r.Clocks.Bio, BioAge = r.Body != null ? r.Body.BioAge : -1, Lifespan = r.Lifespan,
                    Stage = LiveStageAtDeath(r), Sex = r.Genome != null && r.Genome.Meta != null ? r.Genome.Meta.Sex : "?",
                    Children = L.Children });
                v.Event(WalkerEvent.Die, r, null);
                if (Ablation.Drift) DriftDeath(v, r);                     // this walker leaves the gene pool
            }
        }

        static int LiveStageAtDeath(Sim r)
        {
            // n is the index of the last life stage. The result is floor(age/lifespan × n) clamped
            // to 0..n-1. With 5 stages (n = 4), an age of 0.6 of lifespan gives floor(2.4) = 2,
            // and any age past the lifespan gives 3.
            int n = Norvanor.LIFE_STAGES.Length - 1;
            if (r.Lifespan <= 0) return 0;
            int i = (int)System.Math.Floor(Body.Age(r) / r.Lifespan * n);
            return i >= 0 ? (i <= n - 1 ? i : n - 1) : 0;
        }

        // A dead walker is buried 600 rounds after her death, unless she is being carried.
        static void BuryDue(ValeShared v)
        {
            // Walks backwards because Bury removes index i and shifts every later resident down.
            for (int i = v.Residents.Count - 1; i >= 0; i--)
            {
                var r = v.Residents[i];
                if (r == null || r.Alive || r.Link == null || r.Link.DiedTick < 0) continue;
                if (v.Tick - r.Link.DiedTick < 600L) continue;
                // A carried corpse stays however long she has been dead, until she is set down.
                if (r.World != null && r.World.Carried) continue;         // not off a hand
                Bury(v, i);
            }
        }

        // A dead walker leaves the vale: the soil around her is enriched, she is detached and removed,
        // every index past her moves down and the snap is rebuilt.
        public static void Bury(ValeShared v, int k)
        {
            if (v == null || k < 0 || k >= v.Residents.Count) return;
            var r = v.Residents[k];
            if (v.Wilds != null && r != null && r.World != null)
            {
                // The soil is enriched here only when there is no web or no MatterOf hook.
                if (v.Wilds.Web == null || WildWeb.MatterOf == null)
                {
                    // The position maps onto a 16×16 soil grid. The centre cell gains 60 and its
                    // four orthogonal neighbours gain 20 each, saturated by Wilds.Sat. Diagonal
                    // cells are untouched, and cells off the grid, such as the left neighbour of
                    // column 0, are skipped.
                    var W = v.Wilds; int n = 16; int cx = World2D.Idx(r.World.X, n), cy = World2D.Idx(r.World.Y, n);
                    for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                            if (dx == 0 || dy == 0)
                            {
                                int x = cx + dx, y = cy + dy;
                                if (x < 0 || y < 0 || x >= n || y >= n) continue;
                                int j = y * n + x; W.Soil[j] = (byte)Wilds.Sat(W.Soil[j] + (dx == 0 && dy == 0 ? 60 : 20));
                            }
                }
            }
            // Only walkers in the 2D world are detached.
            if (r != null && r.World != null && r.World.Dim == 2) ValeShared.Detach(r);
            // The identity check guards against the list having changed during detachment.
            if (k < v.Residents.Count && v.Residents[k] == r) v.Residents.RemoveAt(k);
            v.ClearFault(r);
            // Remap must run after RemoveAt so that indices past k line up with the shortened
            // list.
            Remap(v, k);
            v.Snap = new NeighbourSnap[0];                                // forces the next CourtRound to resnap
            v.Event(WalkerEvent.Bury, r, null);
        }

        // A walker leaving for another vale: her link row goes, the departure is ledgered, she is
        // detached and removed, every index past her moves down and the snap is dropped.
        public static bool Depart(ValeShared v, Sim sim, string to)
        {
            if (v == null || sim == null) return false;
            int k = v.Residents.IndexOf(sim);
            if (k < 0) return false;
            if (v.Links != null)
            {
                // The link row is dropped directly rather than through EndLink, so neither partner
                // is cooled by this departure.
                int li = LinkIndex(v, sim.GenomeSeed);
                if (li >= 0) v.Links.RemoveAt(li);
                // The rest of the code treats a null Links list as no links, so an empty list is
                // nulled.
                if (v.Links.Count == 0) v.Links = null;
            }
            LedgerOf(v).Departures.Add(new LedgerDeparture { Tick = v.Tick, Id = sim.GenomeSeed, To = to });
            ValeShared.Detach(sim);
            if (k < v.Residents.Count && v.Residents[k] == sim) v.Residents.RemoveAt(k);
            v.ClearFault(sim);
            Remap(v, k);
            v.Snap = new NeighbourSnap[0];
            v.Event(WalkerEvent.Depart, sim, to);
            return true;
        }

        // `k` is the removed index: a reference to it is cleared, every reference past it moves down one.
        internal static void Remap(ValeShared v, int k)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var r = v.Residents[i];
                if (r == null) continue;
                if (r.Soc != null)
                {
                    if (r.Soc.LastTeacher == k) r.Soc.LastTeacher = -2;
                    else if (r.Soc.LastTeacher > k) r.Soc.LastTeacher -= 1;
                }
                var c = r.Craft;
                if (c != null)
                {
                    if (c.GiftFor == k) c.GiftFor = -1; else if (c.GiftFor > k) c.GiftFor -= 1;
                    if (c.Plan != null && c.Plan.Goal == PlanGoal.GIVE)
                    {
                        if (c.Plan.Target == k) c.Plan.Target = -1; else if (c.Plan.Target > k) c.Plan.Target -= 1;
                    }
                    // a walker's act holding a resident index
                    if (CraftAct.HoldsResident(c.Act))
                    {
                        if (c.ActRecipe == k) c.ActRecipe = -1; else if (c.ActRecipe > k) c.ActRecipe -= 1;
                    }
                }
            }
        }

        // --- the sense layer: partner/young signals, recovery, imprint and raising together ---
        static void SenseLives(ValeShared v)
        {
            // The resident count is captured once at the start, so walkers added during the pass
            // are not sensed until the next round.
            for (int i = v.Residents.Count, k = 0; k < i; k++)
            {
                var r = v.Residents[k];
                if (r == null) continue;
                // Signals are reset for every resident, including dead and faulted ones, so no
                // stale partner or young seed survives a round.
                r.PartnerSig = 0; r.YoungSig = 0; r.YoungNeed = 0; r.PartnerSeed = null; r.YoungSeed = null;
                if (!r.Alive || r.World == null || r.World.Dim != 2 || v.IsFaulted(r)) continue;
                var L = r.Link;
                if (L != null)
                {
                    // While compiling, the compiling and injury levels are pinned at 255 and
                    // recovery is held full. The decay below only starts after StartRecovery sets
                    // a half-life.
                    if (L.Compiling) { r.Chem[CHEM_COMPILING] = 255; r.Chem[CHEM_INJURY] = 255; L.Recovery = 255; }
                    else if (L.Recovery > 0)
                    {
                        // Recovery decays by its half-life each round and feeds the injury level.
                        // Example: with hl 512, 255 falls to about 127 after 512 rounds.
                        if (L.RecoveryHl > 0) L.Recovery *= 1 - LN2 / L.RecoveryHl;
                        // The negated test also catches a NaN half-life. A recovery with no
                        // positive half-life clears at once.
                        if (L.Recovery < 0.5 || !(L.RecoveryHl > 0)) { L.Recovery = 0; L.RecoveryHl = 0; }     // all clear
                        r.Chem[CHEM_INJURY] = (float)L.Recovery;
                    }
                }
                var rep = r.Rep;
                // Partner sensing needs a courting slot and a readiness level of at least 10.
                // Young sensing needs a tending slot and at least one ledgered child.
                if (rep.SlotCourt >= 0 && r.Chem[CHEM_READY] >= 10) SensePartner(v, r);
                if (rep.SlotTend >= 0 && L != null && L.Children > 0) SenseYoung(v, r);
            }
            // Imprinting runs every 12 ticks and raising together every 30. AddRaised's +30 per
            // meeting relies on that interval.
            if (v.Tick % 12 == 0) Imprint(v);
            if (v.Tick % 30 == 0) RaiseTogether(v);
        }

        static double DistU(ValeShared v, Sim a, Sim b)
        {
            return World2D.DistU(v.Span, a.World.X, a.World.Y, b.World.X, b.World.Y);
        }

        static void SensePartner(ValeShared v, Sim r)
        {
            int best = -1; string bestSeed = null;
            for (int k = 0; k < v.Residents.Count; k++)
            {
                var c = v.Residents[k];
                if (!Courtable(r, c)) continue;
                if (c.World == null || c.World.Dim != 2) continue;
                double d = DistU(v, r, c);
                // Closeness is 1000 within 8 units and falls linearly to 250 at 40 units. At 24
                // units it is 1000 - 16×750/32 = 625.
                int closeness = d <= 8 ? 1000 : (d >= 40 ? 250 : 1000 - (int)(((d - 8) * 750) / 32));
                // Mate value (0..255) is scaled by closeness, so a strong mate far away can lose
                // to a weaker one close by.
                int val = ((MateValue(v, r, c) * closeness) / 1000);
                if (val > best) { best = val; bestSeed = c.GenomeSeed; }
            }
            // Because best starts at -1, a candidate worth 0 can still be recorded as best, but
            // the signal is only set when some candidate is worth more than 0.
            if (best > 0) { r.PartnerSig = best; r.PartnerSeed = bestSeed; }       // ties to the earliest resident
        }

        public static bool YoungOf(Sim parent, Sim y)
        {
            // Only live young at life stage 0 or 1 count, and only those whose birth record names
            // this parent as carrier or sire.
            if (y == null || object.ReferenceEquals(y, parent) || !y.Alive || y.Diploid == null || y.Diploid.Birth == null || y.LifeStageIdx > 1) return false;
            var bo = y.Diploid.Birth;
            return bo.CarrierId == parent.GenomeSeed || bo.SireId == parent.GenomeSeed;
        }

        static void SenseYoung(ValeShared v, Sim r)
        {
            int best = -1; string bestSeed = null;
            for (int k = 0; k < v.Residents.Count; k++)
            {
                var c = v.Residents[k];
                if (!YoungOf(r, c)) continue;                      // by the young's own birth record -- carrier or sire
                if (c.World == null || c.World.Dim != 2) continue;
                double d = DistU(v, r, c);
                // The range is 10 to 40 units here. At 25 units closeness is 1000 - 15×750/30 =
                // 625.
                int closeness = d <= 10 ? 1000 : (d >= 40 ? 250 : 1000 - (int)(((d - 10) * 750) / 30));
                int need = (int)c.Chem[CHEM_HUNGER];
                if (need > 255) need = 255; if (need < 0) need = 0;
                // Heat stress is weighted ×8 and capped, so a stress of 20 reads as 160.
                int hurt = (int)System.Math.Min(255, System.Math.Max(0, c.ThermStress * 8));
                int val = (System.Math.Max(need, hurt) * closeness) / 1000;        // hunger or pain, whichever is worse
                if (val > best) { best = val; bestSeed = c.GenomeSeed; }
            }
            // Any young found is signalled, even one with zero need, because best starts at -1.
            if (best >= 0 && bestSeed != null) { r.YoungNeed = best; r.YoungSig = best; r.YoungSeed = bestSeed; }
        }

        // within reach and in front (dot >= 0.5); a partner on the same spot is always seen
        static bool SeesLive(ValeShared v, Sim me, Sim o, double reach)
        {
            var w = me.World;
            if (!(DistU(v, me, o) <= reach)) return false;
            double ux, uy;
            if (!World2D.Unit(o.World.X - w.X, o.World.Y - w.Y, out ux, out uy)) return true;
            // With a unit heading, which Face maintains, a dot product of at least 0.5 means
            // within 60 degrees either side of straight ahead.
            return w.Hx * ux + w.Hy * uy >= 0.5;
        }

        // Every 12 ticks a young walker in her first stage bonds with what she sees within 6 units.
        static void Imprint(ValeShared v)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var r = v.Residents[i];
                var L = r != null ? r.Link : null;
                // Only walkers born in the vale (BornTick set) imprint, and only while awake, in
                // the 2D world and in their first stage.
                if (L == null || L.BornTick < 0 || !r.Alive || r.World == null || r.World.Dim != 2 || r.LifeStageIdx != 0 || Mind.IsAsleep(r) || r.Lifespan <= 0) continue;
                // Imprinting stops once age reaches 1/14 of the lifespan: with a lifespan of 14000
                // it ends at age 1000.
                if (r.Body != null ? r.Body.BioAge * 14.0 >= r.Lifespan : r.Clocks.Bio * 14L >= r.Lifespan) continue;   // the cap is her age
                for (int j = 0; j < v.Residents.Count; j++)
                {
                    var src = v.Residents[j];
                    if (src == null || object.ReferenceEquals(src, r) || !src.Alive || src.World == null || src.World.Dim != 2) continue;
                    if (!SeesLive(v, r, src, 6)) continue;
                    // Each walker seen adds 3 to her bond toward it on every 12-tick pass.
                    World2DKin.Bump(r, src.GenomeSeed, 3);
                }
                // HandNear above 128 raises her bond to the operator by 3, capped at 255.
                if (r.HandNear > 128) { int ob = L.OperatorBond + 3; L.OperatorBond = ob > 255 ? 255 : ob; }
            }
        }

        // Every 30 ticks two walkers in their first stage within 3 units raise each other one step.
        static void RaiseTogether(ValeShared v)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var a = v.Residents[i];
                if (a == null || !a.Alive || a.Diploid == null || a.World == null || a.World.Dim != 2 || a.LifeStageIdx > 0) continue;
                // Starting at i + 1 visits each pair once, and both sides are credited.
                for (int j = i + 1; j < v.Residents.Count; j++)
                {
                    var b = v.Residents[j];
                    if (b == null || !b.Alive || b.Diploid == null || b.World == null || b.World.Dim != 2 || b.LifeStageIdx > 0) continue;
                    if (DistU(v, a, b) > 3) continue;
                    // LifeOf creates link state for walkers that have none, so first-stage
                    // arrivals also accumulate raised time.
                    AddRaised(LifeOf(a), b.GenomeSeed);
                    AddRaised(LifeOf(b), a.GenomeSeed);
                }
            }
        }

        static void AddRaised(LinkLife L, string seed)
        {
            if (L.Raised == null) L.Raised = new List<RaisedWith>();
            for (int i = 0; i < L.Raised.Count; i++)
                if (L.Raised[i].Seed == seed) { L.Raised[i].Ticks += 30; return; }
            L.Raised.Add(new RaisedWith { Seed = seed, Ticks = 30 });
        }

        public static int RaisedTicks(Sim a, string seed)
        {
            var L = a != null ? a.Link : null;
            if (L == null || L.Raised == null || seed == null) return 0;
            for (int i = 0; i < L.Raised.Count; i++) if (L.Raised[i].Seed == seed) return L.Raised[i].Ticks;
            return 0;
        }

        // Familiarity lowers mate value: kinship plus time raised together, capped at 400 of it.
        public static int FamiliarityK(ValeShared v, Sim a, Sim b)
        {
            // Kinship × 2000 maps self (0.5) to 1000 and full siblings of unrelated founders
            // (0.25) to 500.
            int k = (int)(Kinship(v, a.GenomeSeed, b.GenomeSeed) * 2000);
            // With LifeScale 1, 9000 ticks raised together reach the 400 cap, and 4500 ticks give
            // 200. A larger LifeScale stretches the time needed.
            long levels = (long)9000 * System.Math.Max(1, v.LifeScale);
            long raised = RaisedTicks(a, b.GenomeSeed) * 400L / levels;
            if (raised > 400) raised = 400;
            int r = k + (int)raised;
            // At the 1000 cap familiarity cancels the whole pre-scale range of MateValue before
            // scent and status are added.
            return r <= 1000 ? r : 1000;
        }

        // =====================================================================================================
        // THE LIFECYCLE -- Tend, Fed, Compiles, its resolution(s).
        // =====================================================================================================
        public static bool Tend(Sim sim, double sp)
        {
            var w = sim.World; var v = w != null ? w.Shared : null;
            if (v == null || !v.Vivarium || v.LinkDisabled) return false;
            // A walker in a link does not tend.
            if (!sim.Alive || w.Carried || InLink(sim)) return false;
            var young = ResidentBySeed(v, sim.YoungSeed); if (young == null || !young.Alive || young.World == null || young.World.Dim != 2) return false;
            var L = LifeOf(sim);
            // While carrying, only a tend-carry continues, steering the load to the young. Any
            // other carry makes Tend decline.
            if (sim.Soc.CarryIdx >= 0)
            {
                if (sim.Play.CarryWhy != CARRY_TEND) return false;
                World2DStep.SteerToward(sim, w, young.World.X, young.World.Y, sp);   // carry it to her
                return true;
            }
            double d = DistU(v, sim, young);
            // a hungry young: fetch food first, then bring it
            if (young.Chem[CHEM_HUNGER] >= 90)
            {
                var t = World2DStep.NearestIngestible2D(w, -1);
                if (t != null && t.Idx >= 0 && t.Idx < w.Objects.Count)
                {
                    var food = w.Objects[t.Idx];
                    // Picks the food up only when it is close enough, not fresh, present,
                    // uncarried and carriable. A first-stage parent can only pick up small kinds.
                    // The carry is tagged for tending toward this young.
                    if (t.Dist < 0.07 && food.Fresh <= 0 && food.Present && !food.Carried && World2DCarry.Carriable(food.Kind) && (sim.LifeStageIdx > 0 || World2DCarry.Small(food.Kind)) && World2DCarry.PickUp(sim, t.Idx, CARRY_TEND, young.GenomeSeed)) return true;
                    World2DStep.SteerToward(sim, w, food.X, food.Y, sp);
                    return true;
                }
            }
            // Beyond 2.4 units she runs over; within that she faces the young and cares for it on
            // every 24th round.
            if (d > 2.4) { World2DStep.SteerToward(sim, w, young.World.X, young.World.Y, sp); return true; }   // runs over; beside her otherwise
            Face(w, young.World.X, young.World.Y);
            if (v.Round % 24 == 0)
            {
                BiochemStep.FireStim(young, STIM_CARED_FOR, 255, 0);
                L.Tended++; Stats(v).Tended++;
            }
            return true;
        }

        /// <summary>
        /// The first meal delivered is logged as a milestone.
        /// </summary>
        internal static void Fed(Sim parent, Sim young)
        {
            BiochemStep.FireStim(parent, STIM_FED_YOUNG, 255, 0);
            if (young != null) BiochemStep.FireStim(young, STIM_CARED_FOR, 255, 0);
            var L = LifeOf(parent); L.Fed += 1;
            var v = parent.World != null ? parent.World.Shared : null;
            if (v != null) Stats(v).Fed++;
            if (L.Fed == 1) WorldStep.LogLife(parent, "milestone", "first meal carried to its young");
        }

        // A compile begins: the litter is bred now, tick-seeded and deterministic, checked for viability
        // and held until the compile ends.
        static void BeginCompile(ValeShared v, Sim pa, Sim sire)
        {
            // Ensures the carrier has link state before StartCompile reads it.
            LifeOf(pa);
            // Litter size comes from the carrier's genome, with at least one young.
            int n = GenomeTemplate.LitterOf(pa.Genome); if (n < 1) n = 1;
            var young = new List<LinkYoung>(n);
            for (int q = 0; q < n; q++)
            {
                // Each young's breed seed is tick×16 + q, so tick 100 gives 1600 and 1601 for the
                // first two young. The same litter therefore always breeds the same.
                ulong r = (ulong)(v.Tick * 16L) + (ulong)q;
                var pg = pa.Diploid; var sg = sire.Diploid;
                // Under drift the parent genomes are swapped for germ lines from the vale before
                // breeding.
                if (Ablation.Drift) DriftParents(v, q, ref pg, ref sg);
                var res = Breeding.Breed(pg, sg, r, null);
                // Non-viable young are kept in the litter with their code and reason, so they are
                // ledgered as failed when the compile resolves.
                var vr = Viability.Check(res.Child);
                young.Add(new LinkYoung { Genome = res.Child, Ok = vr.Ok, Reason = vr.Ok ? null : (vr.Code.ToString() + ": " + vr.Reason) });
            }
            StartCompile(v, pa, sire, young);
            if (v.Witness != null) v.Witness.CompileBegun(v, pa, sire, n);
        }

        // A breed finished elsewhere: the compile rests on the carrier. One live compile per carrier.
        public static void DevCompile(ValeShared v, Sim carrier, Sim sire, System.Collections.Generic.List<LinkYoung> young)
        {
            if (v == null || carrier == null || sire == null || young == null || young.Count == 0) return;
            // A carrier already compiling refuses a second litter, and the offered young are left
            // unledgered.
            if (carrier.Link != null && carrier.Link.Compiling) return;   // the same refusal a compile mid-air gets
            StartCompile(v, carrier, sire, young);
        }

        // the carrier side: clock, recovery, budget organ restored
        static void StartCompile(ValeShared v, Sim pa, Sim sire, List<LinkYoung> young)
        {
            var L = LifeOf(pa);
            int n = young.Count;
            int bestExpress = 0; bool anyOk = false;
            for (int q = 0; q < n; q++)
            {
                int ex;
                try { ex = GeneExpression.CountExpressed(young[q].Genome); }
                catch (InvalidOperationException) { ex = 16384; }
                if (ex > bestExpress) bestExpress = ex;
                anyOk |= young[q].Ok;
            }
            // The length is a fourteenth of the carrier's lifespan plus two rounds per expressed
            // gene of the most expressed young. Lifespan 14000 and 300 genes give 1000 + 600 =
            // 1600 rounds.
            long compileRounds = pa.Lifespan / 14 + 2L * bestExpress;
            // the clock is expression-driven: a litter with no viable young fails at 25%
            if (compileRounds < 1) compileRounds = 1;
            L.CompileStart = v.Tick; L.CompileEnd = v.Tick + compileRounds;
            // A litter with no viable young fails at a quarter of its length: for 1600 rounds, at
            // start + 400. Any viable young leaves the fail deadline unset (-1).
            L.CompileFail = anyOk ? -1 : v.Tick + compileRounds * 250 / 1000;
            L.CompileSire = sire.GenomeSeed; L.Young = young; L.Compiles++;
            // A zero half-life keeps recovery from decaying. SenseLives holds it at 255 until a
            // resolution calls StartRecovery.
            L.Recovery = 255; L.RecoveryHl = 0;       // under the knife until she is whole
            BioOrganDef bo;
            // Refills the budget organ to its defined life force, giving the carrier a full budget
            // before Compiles watches it.
            if (pa.Plan != null && pa.Plan.OrganDefs.TryGetValue(ORGAN_BUDGET, out bo))
            { pa.OrganLF[ORGAN_BUDGET] = bo.LifeForce; pa.Organs[ORGAN_BUDGET] = bo.LifeForce; }
            WorldStep.LogLife(pa, "compile", n == 1 ? "a compile began" : ("a compile began (" + n + " young)"));
            Stats(v).Compiles++;
        }

        // --- the per-round pass: failed feeding, deadline, due compiles ---
        static void Compiles(ValeShared v)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var r = v.Residents[i]; var L = r != null ? r.Link : null;
                if (L == null || !L.Compiling || !r.Alive || v.IsFaulted(r)) continue;
                double lf;
                // A drained budget organ fails the compile before either deadline is looked at.
                if (r.OrganLF.TryGetValue(ORGAN_BUDGET, out lf) && lf <= 0) { FailCompile(v, r, L, "she could not feed the compile"); continue; }
                // A null reason makes FailCompile ledger each young with its own viability reason.
                if (L.CompileFail >= 0 && v.Tick >= L.CompileFail) { FailCompile(v, r, L, null); continue; }
                if (v.Tick < L.CompileEnd) continue;
                // the completion waits for every viable young's witness reading
                if (v.Witness != null && !WitnessYoung(v, r, L)) continue;
                EndCompile(v, r, L);
            }
        }

        // Asks the witness for every viable, unwitnessed young; false while one is still pending.
        static bool WitnessYoung(ValeShared v, Sim carrier, LinkLife L)
        {
            // Stops at the first pending young. Young already marked Witnessed are skipped on
            // later calls, so each one is asked until answered, then never again.
            var young = L.Young;
            if (young == null) return true;
            var sire = ResidentBySeed(v, L.CompileSire);
            for (int q = 0; q < young.Count; q++)
            {
                var y = young[q];
                if (!y.Ok || y.Witnessed) continue;
                DiploidGenome g;
                // The sire is passed only if she is still resident and alive.
                if (!v.Witness.TryWitness(v, carrier, sire != null && sire.Alive ? sire : null, q, out g)) return false;
                y.Witnessed = true;
                if (g == null)
                {
                    // A null genome from the witness means the birth was refused. The young is
                    // marked failed instead of being born.
                    y.Ok = false;
                    y.Reason = "witness: the server refused this birth";
                }
                else
                {
                    // The witnessed genome replaces the bred one and is checked for viability
                    // again.
                    y.Genome = g;
                    var vr = Viability.Check(g);
                    y.Ok = vr.Ok;
                    y.Reason = vr.Ok ? null : (vr.Code.ToString() + ": " + vr.Reason);
                }
            }
            return true;
        }

        // --- resolution: the viable young have their first execution, shared out the compile store;
        //     every young is ledgered, the carrier's compile stores empty, recovery starts. ---
        static void EndCompile(ValeShared v, Sim pa, LinkLife L)
        {
            var young = L.Young ?? new List<LinkYoung>();
            int viable = 0;
            // Viable counts the young marked Ok before any first execution, so a young that dies
            // in its first execution still takes its share away from the others.
            for (int i = 0; i < young.Count; i++) if (young[i].Ok) viable++;
            // The sugar store is read once before the loop and split evenly among the viable
            // young: 120 held over 3 viable gives 40 each.
            double storeBeforeDeduct = pa.Chem[CHEM_COMPILE_STORE];
            var sire = ResidentBySeed(v, L.CompileSire);
            string sireId = L.CompileSire;
            int born = 0, failed = 0;
            for (int q = 0; q < young.Count; q++)
            {
                var y = young[q];
                if (!y.Ok) { Ledgered(v, pa, sireId, y, q, false, y.Reason); failed++; continue; }
                // Fat and amino shares are read from the carrier's compile slots as each young
                // runs. The slots are only zeroed after the loop.
                var kid = FirstExecution(v, pa, sire, sireId, y, viable > 0 ? storeBeforeDeduct / viable : 0.0, q,
                    viable > 0 ? (double)pa.Chem[CHEM_COMPILE_FAT] / viable : 0.0,
                    viable > 0 ? (double)pa.Chem[CHEM_COMPILE_AMINO] / viable : 0.0);
                if (kid == null) { Ledgered(v, pa, sireId, y, q, false, "died in its first execution"); failed++; }
                else { Ledgered(v, pa, sireId, y, q, true, null); born++; v.Event(WalkerEvent.Born, kid, null); }
            }
            pa.Chem[CHEM_COMPILE_STORE] = 0; pa.Chem[CHEM_COMPILING] = 0;
            pa.Chem[CHEM_COMPILE_FAT] = 0; pa.Chem[CHEM_COMPILE_AMINO] = 0;
            L.Children += born; L.Failed += failed;
            // The sire is credited with children only if she is still resident.
            if (sire != null) LifeOf(sire).Children += born;
            Stats(v).Born += born; Stats(v).Failed += failed;
            if (born == 0) WorldStep.LogLife(pa, "compile", "a compile did not finish -- the code would not compile");
            // Clearing the compile comes before StartRecovery, which sets a fresh half-life and
            // full recovery.
            ClearCompile(L);
            StartRecovery(v, pa, L);
        }

        // A compile that could not finish: half of what it held returns to her stores, the young are ledgered as failed.
        static void FailCompile(ValeShared v, Sim pa, LinkLife L, string why)
        {
            double held = pa.Chem[CHEM_COMPILE_STORE];
            // Half of the held store returns as sugar, capped at 255. Holding 100 with sugar at
            // 200 gives 250.
            double sugar = pa.Chem[CHEM_SUGAR] + held * 500.0 / 1000.0;
            pa.Chem[CHEM_SUGAR] = (float)(sugar > 255.0 ? 255.0 : sugar);
            pa.Chem[CHEM_COMPILE_STORE] = 0; pa.Chem[CHEM_COMPILING] = 0;
            // Fat and amino are refunded and zeroed only for a walker with a body.
            if (pa.Body != null)
            {
                double fat = pa.Chem[CHEM_FAT] + pa.Chem[CHEM_COMPILE_FAT] * 500f / 1000.0;
                double amino = pa.Chem[CHEM_AMINO] + pa.Chem[CHEM_COMPILE_AMINO] * 500f / 1000.0;
                pa.Chem[CHEM_FAT] = (float)(fat > 255.0 ? 255.0 : fat);
                pa.Chem[CHEM_AMINO] = (float)(amino > 255.0 ? 255.0 : amino);
                pa.Chem[CHEM_COMPILE_FAT] = 0; pa.Chem[CHEM_COMPILE_AMINO] = 0;
            }
            var young = L.Young ?? new List<LinkYoung>();
            // The given reason overrides each young's own. With none given, every young keeps its
            // viability reason.
            for (int q = 0; q < young.Count; q++) Ledgered(v, pa, L.CompileSire, young[q], q, false, why ?? young[q].Reason);
            L.Failed += young.Count;
            Stats(v).Failed += young.Count;
            WorldStep.LogLife(pa, "compile", "a compile did not finish -- the code would not compile");
            ClearCompile(L);
            StartRecovery(v, pa, L);
        }

        static void CompileLost(ValeShared v, Sim r, LinkLife L, string why)
        {
            var young = L.Young ?? new List<LinkYoung>();
            for (int q = 0; q < young.Count; q++) Ledgered(v, r, L.CompileSire, young[q], q, false, why);
            L.Failed += young.Count; Stats(v).Failed += young.Count;
            // Unlike FailCompile and EndCompile, a lost compile returns no stores and starts no
            // recovery. Only the compiling level is cleared.
            r.Chem[CHEM_COMPILING] = 0;
            ClearCompile(L);
        }

        static void ClearCompile(LinkLife L)
        {
            // Resets every compile field to its idle value, -1 or null, and drops the held young.
            L.CompileStart = -1; L.CompileEnd = -1; L.CompileFail = -1; L.CompileSire = null; L.Young = null;
        }

        // Recovery's half-life grows with every compile survived and with age.
        static void StartRecovery(ValeShared v, Sim pa, LinkLife L)
        {
            // Without a plan the base half-life is 512.
            double recoveryNumer = pa.Plan != null ? pa.Plan.HalfLives[CHEM_INJURY] : 512f;
            double lifeFrac = pa.Lifespan > 0 ? (Body.Age(pa) / pa.Lifespan) : 0.0;
            if (lifeFrac > 1) lifeFrac = 1; if (lifeFrac < 0) lifeFrac = 0;
            // The half-life is base × (1 + 0.5 × compiles) × (1 + life fraction) × LifeScale. Base
            // 512 after two compiles at half her lifespan gives 512 × 2 × 1.5 = 1536. StartCompile
            // has already counted the current compile.
            double hl = (recoveryNumer
                         * (1 + L.Compiles * 0.5)
                         * (1 + lifeFrac * 1)
                         * System.Math.Max(1, v.LifeScale));
            L.RecoveryHl = hl; L.Recovery = 255;
        }

        // --- the first execution: the growth engine on the child's own genome, carrier context stamped in
        //     the log before it runs; a young that does not survive it returns null ---
        static Sim FirstExecution(ValeShared v, Sim pa, Sim sire, string sireId, LinkYoung y, double store, int q, double storeFat, double storeAmino)
        {
            var young = DiploidLife.NewSim(y.Genome);
            // The new log is cleared so that its first entry names both parents.
            young.LifeLog.Clear();
            young.LifeLog.Add(new LifeLogEntry { T = 0, Kind = "firstExecution", Note = "first execution -- child of " + Short(pa.GenomeSeed) + " and " + Short(sireId) });
            // The share is clamped to 0..255 before it becomes the young's sugar.
            young.Chem[CHEM_SUGAR] = (float)(store > 255.0 ? 255.0 : (store < 0.0 ? 0.0 : store));
            if (young.Body != null)
            {
                young.Chem[CHEM_FAT] = (float)(storeFat > 255.0 ? 255.0 : (storeFat < 0.0 ? 0.0 : storeFat));
                young.Chem[CHEM_AMINO] = (float)(storeAmino > 255.0 ? 255.0 : (storeAmino < 0.0 ? 0.0 : storeAmino));
            }
            DiploidLife.FirstExecution(young);
            // A young that dies in its growth run is never attached to the vale. The caller
            // ledgers it as failed.
            if (!young.Alive) return null;   // her young died in its first execution
            // Lifespan is set after the first execution, from the young's genome and scaled by
            // LifeScale.
            young.Lifespan = Sim.LifespanFromGenome(young.Genome) * System.Math.Max(1, v.LifeScale);
            if (young.Body != null) Immune.BornProtected(pa, young);
            // seated beside her, alternating sides
            var w = pa.World;
            // Even litter positions sit on one side of the carrier and odd ones on the other. The
            // offset is perpendicular to her heading, (-Hy, Hx), and 1.8 units long in world
            // coordinates.
            int side = (q & 1) == 0 ? 1 : -1;
            double off = 1.8 / v.Span;
            double px = World2D.ClampWall(w.X - w.Hy * off * side);
            double py = World2D.ClampWall(w.Y + w.Hx * off * side);
            World2DStep.Landing2D(pa, ref px, ref py);
            ValeShared.Attach(young, v, px, py);
            // Each young gets its own copy of the vale's marks list.
            Doors2D.SetMarks2(young, new List<WorldMark>(v.Marks));
            // Without a light value on the carrier, daylight defaults to 200.
            Doors.SetDaylight(young, pa.Light ?? 200.0);
            // BornTick makes the young eligible for Imprint and starts ViewOf's 18-tick boot
            // window.
            LifeOf(young).BornTick = v.Tick;
            // The birth bonds are 120 each way with the carrier and 80 each way with a living
            // sire.
            World2DKin.Bump(young, pa.GenomeSeed, 120);        // birth bonds
            World2DKin.Bump(pa, young.GenomeSeed, 120);
            BiochemStep.FireStim(pa, STIM_BIRTH, 255, 0);
            WorldStep.LogLife(pa, "firstExecution", "first execution of " + Short(young.GenomeSeed));
            if (sire != null && sire.Alive) { World2DKin.Bump(young, sire.GenomeSeed, 80); World2DKin.Bump(sire, young.GenomeSeed, 80); BiochemStep.FireStim(sire, STIM_BIRTH, 255, 0); WorldStep.LogLife(sire, "firstExecution", "first execution of " + Short(young.GenomeSeed)); }
            return young;
        }

        // --- every young, born or failed, gets its birth row ---
        static void Ledgered(ValeShared v, Sim pa, string sireId, LinkYoung y, int q, bool ok, string reason)
        {
            // Young without a genome get no birth row.
            if (y == null || y.Genome == null) return;
            List<LedgerBirth> births = LedgerOf(v).Births;
            // Litter records the young's position in the litter, which is also its breeding seed
            // offset.
            LedgerBirth b = new LedgerBirth { Tick = v.Tick, Id = y.Genome.Id, Carrier = pa.GenomeSeed, Sire = sireId, Gen = y.Genome.Generation, Litter = q, Ok = ok };
            b.Reason = ok ? null : (reason ?? "a failed compile");
            b.Genome = LedgerGenomeText(v, y.Genome);
            births.Add(b);
        }

        internal static Sim ResidentBySeed(ValeShared v, string seed)
        {
            int k = IndexOf(v, seed);
            return k < 0 ? null : v.Residents[k];
        }

        // =====================================================================================================
        // THE ROLL -- FNV-1a of the vale seed and a resident seed, mixed with the round
        // =====================================================================================================
        static uint Fnv(string s, uint h)
        {
            if (s != null)
            {
                // 32-bit FNV-1a over UTF-16 code units: each char is XORed in whole, then
                // multiplied by the FNV prime.
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            }
            return h;
        }

        static uint Mix(uint h, long r)
        {
            // The SplitMix64 finalizer over the round plus the golden-ratio increment and the seed
            // hash. The final 64 bits are folded to 32 by XORing the two halves.
            ulong x = unchecked((ulong)r + 0x9E3779B97F4A7C15UL + h);
            x = unchecked((x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL);
            x = unchecked((x ^ (x >> 27)) * 0x94D049BB133111EBUL);
            x ^= x >> 31;
            return (uint)x ^ (uint)(x >> 32);
        }

        internal static uint Roll(ValeShared v, long round, string seed, uint salt)
        {
            // Starts from the FNV offset basis XOR the salt, then hashes the vale seed, then the
            // resident seed, then mixes in the round. The result depends only on its inputs, so
            // any caller can reproduce a roll.
            return Mix(Fnv(seed, Fnv(v.Seed, 2166136261u ^ salt)), round);
        }

        // =====================================================================================================
        // COURTSHIP -- readiness, choice, the ask and its answer, the link's phases
        // =====================================================================================================
        public static int LinkIndex(ValeShared v, string seed)
        {
            // Returns the first link row naming the seed on either side.
            if (v == null || v.Links == null || seed == null) return -1;
            for (int i = 0; i < v.Links.Count; i++)
            {
                var p = v.Links[i];
                if (p.A == seed || p.B == seed) return i;
            }
            return -1;
        }

        public static bool InLink(Sim sim)
        {
            var w = sim != null ? sim.World : null;
            // A walker outside a shared world is never in a link.
            return w != null && w.Shared != null && w.Shared.Links != null && LinkIndex(w.Shared, sim.GenomeSeed) >= 0;
        }

        public static bool IsXY(Sim s)
        {
            return s != null && s.Diploid != null && s.Diploid.IsXY;
        }

        public static bool Linkable(Sim s)
        {
            // A walker can link only with a diploid genome and a courting slot.
            return s != null && s.Diploid != null && s.Rep.SlotCourt >= 0;
        }

        internal static int Infection(float[] c)
        {
            double sum = 0;
            for (int i = 0; i < INFECTION_SLOTS; i++) sum += c[CHEM_INFECTION + i];
            return (int)(sum > 255 ? 255 : sum);
        }

        internal static int InfectionOf(Sim s)
        {
            // A body's immune signal takes precedence over the summed infection slots.
            return s.Body != null ? s.Body.Immune.Signal : Infection(s.Chem);
        }

        public static bool CanLink(Sim s)
        {
            // To ask or accept, a walker must be alive, uncarried, awake and linkable.
            if (s == null || !s.Alive || s.World == null || s.World.Carried || Mind.IsAsleep(s) || !Linkable(s)) return false;
            var L = s.Link;
            if (L != null && (L.Compiling || L.DiedTick >= 0)) return false;
            var c = s.Chem;
            // Then: injury level ≤ 20, readiness ≥ 40, sugar ≥ 30, water ≥ 20, infection ≤ 120,
            // injury ≤ 120, and fertile.
            if (c[CHEM_INJURY] > 20 || c[CHEM_READY] < 40) return false;
            if (c[CHEM_SUGAR] < 30 || c[CHEM_WATER] < 20 || InfectionOf(s) > 120 || s.Injury > 120) return false;
            return Body.Fertile(s);
        }

        internal static bool Courtable(Sim chooser, Sim c)
        {
            if (c == null || object.ReferenceEquals(c, chooser) || !c.Alive || c.World == null || c.World.Carried || Mind.IsAsleep(c) || !Linkable(c)) return false;
            // Candidates must be of the other sex and the same body format, not compiling or dead,
            // showing ready and not already in a link. Unlike CanLink, fertility is not checked
            // here.
            if (IsXY(c) == IsXY(chooser)) return false;
            if (!Body.SameFormat(chooser, c)) return false;
            var L = c.Link;
            if (L != null && (L.Compiling || L.DiedTick >= 0)) return false;
            if (!ShowsReady(c)) return false;
            return !InLink(c);
        }

        public static bool ShowsReady(Sim c)
        {
            var ch = c.Chem;
            if (ch[CHEM_READY] < 40 || ch[CHEM_INJURY] > 20) return false;
            return ch[CHEM_SUGAR] >= 30 && ch[CHEM_WATER] >= 20 && InfectionOf(c) <= 120 && c.Injury <= 120;
        }

        // 0..1000: sugar 400, water 300, freedom from infection 200, freedom from injury 100
        internal static int HealthSignal(Sim c)
        {
            var ch = c.Chem;
            int sugar = (int)ch[CHEM_SUGAR];
            int water = (int)ch[CHEM_WATER];
            int inf = InfectionOf(c);
            int hurt = (int)System.Math.Min(200, System.Math.Max(0, c.Injury));
            if (sugar > 200) sugar = 200;
            if (water > 200) water = 200;
            if (sugar < 0) sugar = 0;
            if (water < 0) water = 0;
            // Sugar and water are capped at 200, infection runs 0..255 and injury is capped at
            // 200. Sugar 150, water 100, infection 55 and injury 20 give 300 + 150 + 156 + 90 =
            // 696.
            return sugar * 400 / 200 + water * 300 / 200 + (255 - inf) * 200 / 255 + (200 - hurt) * 100 / 200;
        }

        // 0..255: health and bond, less familiarity, plus scent and status
        public static int MateValue(ValeShared v, Sim chooser, Sim cand)
        {
            int health = HealthSignal(cand);
            int bond = (int)World2DKin.BondOf(chooser, cand.GenomeSeed);
            if (bond > 255) bond = 255;
            if (bond < 0) bond = 0;
            int bondK = bond * 1000 / 255;
            int fam = FamiliarityK(v, chooser, cand);
            // Health weighs 55% and bond 45%. Health 696 with bond 51 (bondK 200) gives (38280 +
            // 9000)/100 = 472, which with no familiarity, scent or status scales to 472×255/1000 =
            // 120.
            int val = (health * 55 + bondK * 45) / 100 - fam + GermEnv.ScentK(chooser, cand);
            if (chooser.Form != null) val += Contest.StatusK(chooser, cand);
            if (val < 0) val = 0;
            if (val > 1000) val = 1000;
            return val * 255 / 1000;
        }

        // Steer toward the sensed partner; within 8 units, ask and face her.
        public static bool Court(Sim sim, double sp)
        {
            var w = sim.World; var v = w != null ? w.Shared : null;
            // Courting needs a snap, because distances here are read from snap positions rather
            // than live ones.
            if (v == null || !v.Vivarium || v.LinkDisabled || v.Snap == null) return false;
            if (!CanLink(sim) || InLink(sim)) return false;
            // A walker carrying for any reason other than courting cannot court.
            if (sim.Soc.CarryIdx >= 0 && sim.Play.CarryWhy != CARRY_COURT) return false;
            var L = LifeOf(sim);
            // Cool is a round number before which she may not court again.
            if (v.Round < L.Cool) return false;
            int me = v.Residents.IndexOf(sim);
            if (me < 0 || me >= v.Snap.Length) return false;
            int k = IndexOf(v, sim.PartnerSeed);
            // The sensed partner must be a different, up and still courtable resident.
            if (k < 0 || k == me || !UpAt(v, k) || !Courtable(sim, v.Residents[k])) return false;
            var mine = v.Snap[me];
            var hers = v.Snap[k];
            if (World2D.DistU(v.Span, mine.X, mine.Y, hers.X, hers.Y) <= 8)
            {
                // The ask is answered next round by CourtRound, which only takes asks stamped
                // exactly one round earlier. The 240-round cool keeps her from asking again
                // meanwhile.
                L.AskRound = v.Round;
                L.AskTo = v.Residents[k].GenomeSeed;
                L.Intent = -1;
                L.IntentTo = null;
                L.Cool = v.Round + 240;
                // The ask slot is 0..4 from her own seed and the round, and FoundLink copies it
                // into the link.
                L.AskSlot = (int)(Roll(v, v.Round, sim.GenomeSeed, SLOT_SALT) % 5u);
                Face(w, hers.X, hers.Y);
                return true;
            }
            // Out of range she records her intent and walks toward the partner's snap position.
            L.Intent = v.Round;
            L.IntentTo = v.Residents[k].GenomeSeed;
            World2DStep.SteerToward(sim, w, hers.X, hers.Y, sp);
            return true;
        }

        static void Face(World w, double x, double y)
        {
            double ux, uy;
            // A zero direction leaves the heading and facing unchanged.
            if (World2D.Unit(x - w.X, y - w.Y, out ux, out uy))
            {
                w.Hx = ux;
                w.Hy = uy;
                w.Facing = ux >= 0 ? 1 : -1;
            }
        }

        static bool UpAt(ValeShared v, int j)
        {
            if (v.Snap == null || j < 0 || j >= v.Snap.Length || j >= v.Residents.Count) return false;
            var s = v.Snap[j];
            var r = v.Residents[j];
            // Up means snapped alive, awake and uncarried, with the live resident not faulted.
            return s != null && r != null && s.Alive && !s.Asleep && !s.Carried && !v.IsFaulted(r);
        }

        public static void GaveGift(Sim giver, string toSeed)
        {
            var v = giver != null && giver.World != null ? giver.World.Shared : null;
            if (v == null || !v.Vivarium || toSeed == null || !Linkable(giver)) return;
            var L = LifeOf(giver);
            // Only the latest gift is kept. An ask to that seed within 1440 rounds gains 20 bond.
            L.GiftTo = toSeed;
            L.GiftRound = v.Round;
        }

        // --- the round pass: stale links end, last round's asks are answered, links advance ---
        static void CourtRound(ValeShared v)
        {
            if (v.Links != null)
            {
                // Indices are resolved from seeds before anything else uses them. A link missing
                // either member ends, and the loop runs backwards because EndLink removes the row.
                for (int i = v.Links.Count - 1; i >= 0; i--)
                {
                    var p = v.Links[i];
                    p.Ia = IndexOf(v, p.A);
                    p.Ib = IndexOf(v, p.B);
                    if (p.Ia < 0 || p.Ib < 0) EndLink(v, p);
                }
            }
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var r = v.Residents[i];
                var L = r != null ? r.Link : null;
                // Only asks from exactly the previous round are answered. An older one that missed
                // its round is never answered.
                if (L == null || v.IsFaulted(r) || L.AskRound != v.Round - 1 || L.AskTo == null) continue;
                int j = IndexOf(v, L.AskTo);
                var t = j >= 0 ? v.Residents[j] : null;
                // The gates require both up and distinct, both free of links, opposite sexes, the
                // same format, and both able to link.
                bool yes = t != null && j != i && UpAt(v, i) && UpAt(v, j) && !InLink(r) && !InLink(t) && IsXY(r) != IsXY(t) && Body.SameFormat(r, t) && CanLink(r) && CanLink(t);
                var seen = AskObserver != null ? SeeAsk(v, i, j, r, t, yes) : null;
                // The target is stimulated as asked whenever she is alive, even if the ask fails a
                // gate.
                if (t != null && t.Alive) BiochemStep.FireStim(t, STIM_ASKED, 255, 0);
                if (yes)
                {
                    // The bond is the target's bond toward the asker, plus 20 for a recent gift. A
                    // bond of 105 with a gift passes the 120 gate.
                    double bond = World2DKin.BondOf(t, r.GenomeSeed);
                    if (L.GiftTo == t.GenomeSeed && L.GiftRound >= 0 && v.Round - L.GiftRound <= 1440) bond += 20;
                    yes = bond >= 120;
                    if (yes)
                    {
                        int want = (int)t.Chem[CHEM_READY];
                        if (want > 255) want = 255;
                        if (want < 0) want = 0;
                        int value = MateValue(v, t, r);
                        // Want and value are each 0..255, so their product is at most 65025 and
                        // the roll gives chance want×value/65025. Want 200 and value 120 give
                        // 24000/65025, about 37%.
                        yes = Roll(v, v.Round, t.GenomeSeed, YES_SALT) % 65025u < (uint)(want * value);
                    }
                }
                if (seen != null)
                {
                    seen.Yes = yes;
                    AskObserver(v, seen);
                }
                if (yes) FoundLink(v, i, j);
                else
                {
                    // A refusal cools the asker for at least 480 rounds and never shortens a
                    // longer cool.
                    L.Cool = System.Math.Max(L.Cool, v.Round + 480);
                    // A refused ask still raises the target's bond toward the asker by 4, which
                    // counts toward the 120 gate on later asks.
                    if (t != null && t.Alive && j != i && UpAt(v, j)) World2DKin.Bump(t, r.GenomeSeed, 4);
                }
                Stats(v).Asks++;
                if (yes) Stats(v).Yeses++;
            }
            if (v.Links != null)
            {
                for (int i = v.Links.Count - 1; i >= 0; i--)
                {
                    // Advance can end a link and shrink the list, so the index is rechecked before
                    // each call.
                    if (i < v.Links.Count) Advance(v, v.Links[i]);
                }
            }
            if (v.Links != null && v.Links.Count == 0) v.Links = null;
        }

        static AskSeen SeeAsk(ValeShared v, int i, int j, Sim s, Sim t, bool pre)
        {
            // Pre holds the gate result before the bond and roll. Yes is set by the caller
            // afterwards.
            var seen = new AskSeen { Asker = s, Target = t, Pre = pre };
            if (t == null) return seen;
            seen.Up = j != i && UpAt(v, i) && UpAt(v, j);
            seen.Free = !InLink(s) && !InLink(t);
            seen.Sexes = IsXY(s) != IsXY(t);
            seen.AbleAsker = CanLink(s);
            seen.AbleTarget = CanLink(t);
            var L = s.Link;
            // Repeats the caller's bond, want, value and roll computations so the observer sees
            // the exact terms used.
            double bond = World2DKin.BondOf(t, s.GenomeSeed);
            if (L != null && L.GiftTo == t.GenomeSeed && L.GiftRound >= 0 && v.Round - L.GiftRound <= 1440) bond += 20;
            seen.Bond = bond;
            seen.BondOk = bond >= 120;
            int want = (int)t.Chem[CHEM_READY];
            if (want > 255) want = 255;
            if (want < 0) want = 0;
            seen.Want = want;
            seen.Value = MateValue(v, t, s);
            seen.Roll = Roll(v, v.Round, t.GenomeSeed, YES_SALT) % 65025u;
            return seen;
        }

        static void FoundLink(ValeShared v, int i, int j)
        {
            var a = v.Residents[i];
            var b = v.Residents[j];
            var La = LifeOf(a);
            if (v.Links == null) v.Links = new List<LinkPair>();
            // The reaction index comes from the partner's seed with the slot salt, modulo the
            // number of reaction names.
            int react = (int)(Roll(v, v.Round, b.GenomeSeed, SLOT_SALT) % (uint)BoutReact.NAMES.Length);
            // A is the asker and B the target. R0 marks the link's start and Rp the start of its
            // current phase. A missing ask slot becomes 0.
            v.Links.Add(new LinkPair { A = a.GenomeSeed, B = b.GenomeSeed, Phase = PHASE_CONNECT, R0 = v.Round, Rp = v.Round, Slot = La.AskSlot < 0 ? 0 : La.AskSlot, React = react, Ia = i, Ib = j });
            var pair = new[] { a, b };
            for (int k = 0; k < 2; k++)
            {
                var m = pair[k];
                var L = LifeOf(m);
                L.Intent = -1;
                L.IntentTo = null;
                BiochemStep.FireStim(m, STIM_BONDING, 100, 0);
                BiochemStep.FireStim(m, STIM_ATTENTION, 30, 0);
                // Forming a link raises each partner's bond to the other by 12.
                World2DKin.Bump(m, pair[1 - k].GenomeSeed, 12);
            }
        }

        // a stressed, carried, sleeping, faulted or compiling partner ends the link
        static bool Hard(ValeShared v, Sim s, int i)
        {
            // A partner who is gone, dead, carried, asleep, stressed to 110 or more, faulted, not
            // up in the snap, or compiling breaks the link.
            return s == null || !s.Alive || s.World == null || s.World.Carried || Mind.IsAsleep(s) || s.Chem[CHEM_STRESS] >= 110 || v.IsFaulted(s) || !UpAt(v, i) || (s.Link != null && s.Link.Compiling);
        }

        static void Advance(ValeShared v, LinkPair p)
        {
            if (p.Phase == PHASE_DONE) return;
            var a = v.Residents[p.Ia];
            var b = v.Residents[p.Ib];
            // Either partner failing Hard ends the link and counts it as broken.
            if (Hard(v, a, p.Ia) || Hard(v, b, p.Ib))
            {
                EndLink(v, p);
                Stats(v).Broken++;
                return;
            }
            long since = v.Round - p.Rp;
            // Returning after the switch makes CLOSE start counting on the next round. Together,
            // 30 + 48 = 78 rounds, the span ViewOf uses for LinkT.
            if (p.Phase == PHASE_CONNECT && since >= 30) { p.Phase = PHASE_CLOSE; p.Rp = v.Round; return; }
            if (p.Phase == PHASE_CLOSE && since >= 48) { p.Phase = PHASE_DONE; p.Rp = v.Round; }
        }

        static void EndLink(ValeShared v, LinkPair p)
        {
            for (int k = 0; k < 2; k++)
            {
                // The asker (side A) is cooled 480 rounds and the target 240. Only living members
                // at valid indices are cooled, and an existing longer cool is kept.
                int idx = k == 0 ? p.Ia : p.Ib;
                var r = idx >= 0 && idx < v.Residents.Count ? v.Residents[idx] : null;
                if (r != null && r.Alive)
                {
                    var L = LifeOf(r);
                    L.Cool = System.Math.Max(L.Cool, v.Round + (k == 0 ? 480 : 240));
                }
            }
            v.Links.Remove(p);
        }

        // The linked pair's movement: the asker keeps 3.6..4.8 units while connecting, both close to 2.6 after.
        public static bool Act(Sim sim, int action, double sp)
        {
            var w = sim.World; var v = w != null ? w.Shared : null;
            if (v == null || v.Links == null || v.Snap == null) return false;
            int li = LinkIndex(v, sim.GenomeSeed);
            if (li < 0) return false;
            var p = v.Links[li];
            // Side 0 is the asker. The partner's position is read from the snap at the index
            // stored on the link.
            int side = p.A == sim.GenomeSeed ? 0 : 1;
            int other = side == 0 ? p.Ib : p.Ia;
            // A missing partner snap still returns true, so the walker spends the action on the
            // link without moving.
            if (other < 0 || other >= v.Snap.Length || v.Snap[other] == null) return true;
            var o = v.Snap[other];
            double d = World2D.DistU(v.Span, w.X, w.Y, o.X, o.Y);
            double ux, uy;
            // A partner on the same spot leaves the current heading as the direction.
            if (!World2D.Unit(o.X - w.X, o.Y - w.Y, out ux, out uy)) { ux = w.Hx; uy = w.Hy; }
            switch (p.Phase)
            {
                case PHASE_CONNECT:
                    // While connecting, only the asker moves: in at 0.6 speed beyond 4.8 units,
                    // back at 0.5 speed inside 3.6. The target just faces her.
                    if (side == 0 && d > 4.8) World2DStep.Move2D(sim, w, ux, uy, sp * 0.6);
                    else if (side == 0 && d < 3.6) World2DStep.Move2D(sim, w, -ux, -uy, sp * 0.5);
                    Face(w, o.X, o.Y);
                    break;
                case PHASE_CLOSE:
                    // While closing, both partners move in at half speed until within 2.6 units.
                    if (d > 2.6) World2DStep.Move2D(sim, w, ux, uy, sp * 0.5);
                    Face(w, o.X, o.Y);
                    break;
                default:
                    Face(w, o.X, o.Y);
                    break;
            }
            return true;
        }

        // Links that finished their phases breed: the non-XY partner carries.
        static void Breed(ValeShared v)
        {
            if (v.Links == null) return;
            int i = 0;
            while (i < v.Links.Count)
            {
                var p = v.Links[i];
                if (p.Phase != PHASE_DONE) { i++; continue; }
                // The row is removed before any check, so a DONE link that cannot breed is simply
                // dropped. Not advancing i keeps the loop on the next row.
                v.Links.RemoveAt(i);
                int ia = IndexOf(v, p.A);
                int ib = IndexOf(v, p.B);
                var a = ia >= 0 ? v.Residents[ia] : null;
                var b = ib >= 0 ? v.Residents[ib] : null;
                // Both partners must still be resident, alive, diploid and of opposite sexes.
                if (a == null || b == null || !a.Alive || !b.Alive || a.Diploid == null || b.Diploid == null || IsXY(a) == IsXY(b)) continue;
                var carrier = IsXY(a) ? b : a;
                var sire = IsXY(a) ? a : b;
                // A carrier already compiling gets no second litter from this link.
                if (carrier.Link != null && carrier.Link.Compiling) continue;
                Linked(v, a, b);
                BeginCompile(v, carrier, sire);
            }
            if (v.Links.Count == 0) v.Links = null;
        }

        static void Linked(ValeShared v, Sim A, Sim B)
        {
            var pair = new[] { A, B };
            for (int k = 0; k < 2; k++)
            {
                var me = pair[k];
                var other = pair[1 - k];
                var L = LifeOf(me);
                BiochemStep.FireStim(me, STIM_LINKED, 255, 0);
                World2DKin.Bump(me, other.GenomeSeed, 30);
                L.Links++;
                // After a link both partners are cooled 1200 rounds and their ask state is
                // cleared.
                L.Cool = v.Round + 1200;
                L.AskTo = null;
                L.AskRound = -1;
                L.AskSlot = -1;
                if (L.Links == 1) WorldStep.LogLife(me, "milestone", "first link");
                WorldStep.LogLife(me, "link", "linked with " + Short(other.GenomeSeed));
            }
            // Only A, the asker, receives the decision nudge of 0.03 × LearnEnv.
            double nudge = 0.06 * World2DSoc.LearnEnv(A) * 0.5;
            World2DSoc.NudgeDecision(A, 6, nudge);
            Stats(v).Links++;
        }

        internal static string Short(string seed)
        {
            if (seed == null) return "?";
            // Seeds are shortened to their first 8 characters for log lines.
            return seed.Length < 8 ? seed : seed.Substring(0, 8);
        }

        // =====================================================================================================
        // DRIFT -- breeding from the germ lines instead of the live pair
        // =====================================================================================================
        public static DiploidGenome GermOf(Sim s) { return s != null ? (s.DriftGerm ?? s.Diploid) : null; }

        internal static void DriftParents(ValeShared v, int q, ref DiploidGenome carrier, ref DiploidGenome sire)
        {
            // Uses the same tick×16 + q round as the breed seed, so each young of a litter draws
            // its own germ lines.
            long round = v.Tick * 16L + q;
            var c = PickGerm(v, false, carrier, Roll(v, round, "drift-carrier", DRIFT_MATE_SALT));
            var s = PickGerm(v, true, sire, Roll(v, round, "drift-sire", DRIFT_MATE_SALT));
            // Without a matching living germ the live parent's genome stays in place.
            if (c != null) carrier = c;
            if (s != null) sire = s;
        }

        static DiploidGenome PickGerm(ValeShared v, bool xy, DiploidGenome like, uint roll)
        {
            int n = 0;
            // Two passes: count the living germs of the wanted sex whose format matches, then
            // return the roll-modulo-count one. With 3 matches and roll 10 the second match is
            // chosen.
            for (int i = 0; i < v.Residents.Count; i++) { DiploidGenome g = Living(v.Residents[i]); if (g != null && g.IsXY == xy && Breeding.FormatMismatch(g, like) == null) n++; }
            if (n == 0) return null;
            int pick = (int)(roll % (uint)n);
            for (int i = 0; i < v.Residents.Count; i++)
            {
                DiploidGenome g = Living(v.Residents[i]);
                if (g != null && g.IsXY == xy && Breeding.FormatMismatch(g, like) == null && pick-- == 0) return g;
            }
            return null;
        }

        static DiploidGenome Living(Sim r) { return (r == null || !r.Alive) ? null : GermOf(r); }

        // A dead walker's germ passes to a living resident drawn by the roll; with none living, it is lost.
        internal static void DriftDeath(ValeShared v, Sim dead)
        {
            DiploidGenome germ = GermOf(dead);
            if (germ == null) return;
            // Only living, diploid residents other than the dead one can inherit the germ.
            int living = 0; for (int i = 0; i < v.Residents.Count; i++) { var r = v.Residents[i]; if (r != null && r.Alive && !object.ReferenceEquals(r, dead) && r.Diploid != null) living++; }
            if (living == 0) return;
            int pick = (int)(Roll(v, v.Tick, dead.GenomeSeed ?? "", DRIFT_DIE_SALT) % (uint)living);
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var r = v.Residents[i];
                if (r == null || !r.Alive || object.ReferenceEquals(r, dead) || r.Diploid == null) continue;
                // The heir's own germ is overwritten, and the dead walker's germ is cleared so it
                // passes only once.
                if (pick-- == 0) { r.DriftGerm = germ; dead.DriftGerm = null; return; }
            }
        }

        // =====================================================================================================
        // THE LEDGER -- births, arrivals, departures and deaths, per colony
        // =====================================================================================================
        public static LinkStats Stats(ValeShared v)
        {
            if (v.LinkStats == null) v.LinkStats = new LinkStats();
            return v.LinkStats;
        }

        // The id -> row indexes are built incrementally on the first query after rows were added.
        static void IndexPedigree(LinkLedger L)
        {
            // Indexing resumes from the last row seen, so only new rows are scanned. For a
            // repeated id the earliest row wins.
            if (L.BirthOf == null) { L.BirthOf = new Dictionary<string, int>(StringComparer.Ordinal); L.BirthIndexed = 0; }
            while (L.BirthIndexed < L.Births.Count) { var r = L.Births[L.BirthIndexed]; if (r != null && r.Id != null && !L.BirthOf.ContainsKey(r.Id)) L.BirthOf[r.Id] = L.BirthIndexed; L.BirthIndexed++; }
            if (L.ArrivalOf == null) { L.ArrivalOf = new Dictionary<string, int>(StringComparer.Ordinal); L.ArrivalIndexed = 0; }
            while (L.ArrivalIndexed < L.Arrivals.Count) { var r = L.Arrivals[L.ArrivalIndexed]; if (r != null && r.Id != null && !L.ArrivalOf.ContainsKey(r.Id)) L.ArrivalOf[r.Id] = L.ArrivalIndexed; L.ArrivalIndexed++; }
        }

        // the birth row of an id, -1 if absent
        public static int BirthRow(LinkLedger L, string id)
        {
            if (L == null || id == null) return -1;
            IndexPedigree(L);
            int r; return L.BirthOf.TryGetValue(id, out r) ? r : -1;
        }

        // The coefficient of kinship from the ledger's pedigree (0.5 = self, 0 = unrelated or unknown).
        // Without a ledger, identical ids are themselves and every other pair reads 0.
        public static double Kinship(ValeShared v, string a, string b)
        {
            if (a == null || b == null) return 0.0;
            LinkLedger L = v != null ? v.Ledger : null;
            // Without a ledger there is no pedigree: an id is 0.5 with itself and 0 with any
            // other.
            if (L == null) return a == b ? 0.5 : 0.0;
            IndexPedigree(L);
            return Phi(L, a, b, 0);
        }

        // the young's inbreeding coefficient is its parents' kinship
        public static double InbreedingOf(ValeShared v, string carrier, string sire) { return Kinship(v, carrier, sire); }

        static double Phi(LinkLedger L, string a, string b, int depth)
        {
            // Recursion deeper than 96 contributes 0.
            if (a == null || b == null || depth > 96) return 0.0;
            int ra, rb; if (!L.BirthOf.TryGetValue(a, out ra)) ra = -1; if (!L.BirthOf.TryGetValue(b, out rb)) rb = -1;
            if (a == b)
            {
                if (ra < 0) return 0.5;                                 // a founder with itself
                var ba = L.Births[ra]; double phiC = Phi(L, ba.Carrier, ba.Sire, depth + 1);
                // Self-kinship is 0.5 × (1 + kinship of its parents): 0.5 for an outbred walker,
                // more for an inbred one.
                return 0.5 * (1.0 + phiC);                              // self includes parental inbreeding
            }
            if (ra < 0 && rb < 0) return 0.0;                           // unknown founders → unrelated
            // memoized per unordered pair; the later-born one is split into its parents
            string key = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
            double memo; if (L.Kin.TryGetValue(key, out memo)) return memo;
            // The one with the later birth row is replaced by its parents. With founder parents C
            // and S, siblings read 0.5 × (0.25 + 0.25) = 0.25.
            var br = (ra > rb) ? L.Births[ra] : L.Births[rb]; string other = (ra > rb) ? b : a;
            memo = 0.5 * (Phi(L, br.Carrier, other, depth + 1) + Phi(L, br.Sire, other, depth + 1));
            L.Kin[key] = memo; return memo;
        }

        // the archived genome of a ledgered id (a birth row or an arrival row), or null.
        public static DiploidGenome LedgerGenome(LinkLedger L, string id) { return LedgerGenome(L, id, null); }
        // A hash-only row is read through the archive, and only if the archived genome matches the hash.
        public static DiploidGenome LedgerGenome(LinkLedger L, string id, Func<string, DiploidGenome> archive)
        {
            if (L == null || id == null) return null; IndexPedigree(L);
            string gh = null;
            int r;
            // A birth row takes precedence over an arrival row for the same id.
            if (L.BirthOf.TryGetValue(id, out r)) gh = L.Births[r].Genome;
            else if (L.ArrivalOf.TryGetValue(id, out r)) gh = L.Arrivals[r].Genome;
            if (gh == null) return null;
            if (IsGenomeHash(gh))
            {                               // an operated vale's row keeps a key, not the body
                if (archive == null) return null;
                // An archive that throws counts as not found. The archive's genome is accepted
                // only if its hash equals the stored one.
                DiploidGenome fab = null; try { fab = archive(id); } catch { fab = null; }
                return fab != null && Breeding.GenomeHash(fab) == gh ? fab : null;
            }
            GenomeStored st; string why;
            var res = DiploidCodec.Classify(gh, out st, out why);
            // A genome stored in a non-current form is traced, but it is still returned.
            if (st != GenomeStored.Current) MindTrace.Hit(null, "ledger genome " + (id.Length > 12 ? id.Substring(0, 12) : id) + ": " + (why ?? "absent") + " -- not used as proof");
            return res;
        }

        // the operated ledger's genome field is a 64-char lowercase hex hash
        public static bool IsGenomeHash(string s)
        {
            if (s == null || s.Length != 64) return false;
            // Only lowercase hex passes, so an uppercase hash is not recognised.
            for (int i = 0; i < 64; i++) { char c = s[i]; if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; }
            return true;
        }

        // Re-derive every birth row from its parents' ledgered genomes and its own record, compare to the
        // stored genome. Appends any mismatch to `failures` (when non-null) with the reason. Returns the
        // count that replayed cleanly.
        public static int ReplayLedger(ValeShared v, List<string> failures) { return ReplayLedger(v, failures, null); }
        public static int ReplayLedger(ValeShared v, List<string> failures, Func<string, DiploidGenome> archive)
        {
            var L = v != null ? v.Ledger : null; if (L == null) return 0;
            int done = 0;
            for (int k = 0; k < L.Births.Count; k++)
            {
                var b = L.Births[k];
                var gg = LedgerGenome(L, b.Id, archive);
                DiploidGenome pc = LedgerGenome(L, b.Carrier, archive);
                DiploidGenome ps = LedgerGenome(L, b.Sire, archive);
                string why = null;
                // Without an archive, a hash-only row cannot be replayed, and the failure names
                // that reason.
                if (gg == null && archive == null && IsGenomeHash(b.Genome)) why = "an operated vale's ledger keeps the genome's hash -- the archive proves this birth (the store's lineage guard)";
                else if (gg == null || gg.Birth == null) why = "no stored genome / record";
                else if (pc == null || ps == null) why = "a parent's genome is not in the ledger";
                else
                {
                    // Replays the breed from the young's birth record and both parents' genomes,
                    // then compares the encoded content and then the id. Births ledgered as failed
                    // are replayed too.
                    var got = Breeding.Replay(gg.Birth, pc, ps, out why);
                    if (got != null && !Breeding.Same(DiploidCodec.EncodeContent(got), DiploidCodec.EncodeContent(gg))) why = "the replayed genome differs from the stored one";
                    else if (got != null && got.Id != b.Id) why = "the replayed id differs";
                }
                // Each failure reads as the short id, a colon and the reason.
                if (why == null) done++; else if (failures != null) failures.Add(Short(b.Id) + ": " + why);
            }
            return done;
        }

        // --- the view: link and compile state per resident index, for expression ---
        public static LinkView ViewOf(ValeShared v, int i)
        {
            // Partner and BootT default to -1, meaning no partner and no boot in progress.
            var o = new LinkView { Partner = -1, BootT = -1 };
            if (v == null || i < 0 || i >= v.Residents.Count) return o;
            var me = v.Residents[i]; if (me == null) return o;
            if (v.Links != null)
            {
                int li = LinkIndex(v, me.GenomeSeed);
                if (li >= 0)
                {
                    var p = v.Links[li];
                    bool asker = p.A == me.GenomeSeed;
                    o.Asker = asker;
                    o.Phase = p.Phase;
                    o.Partner = IndexOf(v, asker ? p.B : p.A);
                    // LinkT is (Tick × 4 − R0)/78, clamped to 0..1. 78 is the connect plus close
                    // length in rounds.
                    double t = (v.Tick * 4L - p.R0) / 78.0;
                    o.LinkT = (float)(t < 0 ? 0 : (t > 1 ? 1 : t));
                }
            }
            var L = me.Link;
            if (L != null)
            {
                if (L.Compiling && L.CompileEnd > L.CompileStart)
                {
                    o.Compiling = true;
                    // CompileT is the fraction of the compile elapsed, clamped to 0..1. The guard
                    // above excludes a zero-length span.
                    double t = (double)(v.Tick - L.CompileStart) / (double)(L.CompileEnd - L.CompileStart);
                    o.CompileT = (float)(t < 0 ? 0 : (t > 1 ? 1 : t));
                    o.ChildSeed = L.Young != null && L.Young.Count > 0 ? L.Young[0].Id : null;
                }
                // BootT runs from 0 to 1 over the first 18 ticks after a birth in the vale.
                if (L.BornTick >= 0 && v.Tick - L.BornTick <= 18)
                {
                    double t = (v.Tick - L.BornTick) / 18.0;
                    o.BootT = (float)(t < 0 ? 0 : (t > 1 ? 1 : t));
                }
            }
            return o;
        }

        // What the observer sees of one answered ask: the partner-side gates, the bond and the roll.
        public sealed class AskSeen
        {
            public Sim Asker;
            public Sim Target;
            public bool Up;
            public bool Free;
            public bool Sexes;
            public bool AbleAsker;
            public bool AbleTarget;
            /// <summary>
            /// Pre is the gate result before the bond test and the roll. Yes is the final answer.
            /// </summary>
            public bool Pre;
            public bool BondOk;
            public bool Yes;
            public double Bond;
            public int Want;
            public int Value;
            /// <summary>
            /// Roll is already reduced modulo 65025. The ask succeeds when it is below Want × Value
            /// and the bond and gates pass.
            /// </summary>
            public uint Roll;
        }
    }
}
