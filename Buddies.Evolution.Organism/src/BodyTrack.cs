/*
 * Wires the body track into the simulation. FounderBlock lays down founder genes from slot 1000
 * upward. The locus tables and WriteLocusOk decide which names genes may read and write. ReadLocus
 * serves reads, and WriteLocus sums writes into weights that Biotick turns into whole-body effects
 * once per tick. Per-organism state lives in the BodyCache on sim.BodyB22, which Cache builds
 * lazily. Until that cache exists, the body's carry array stands in for it, and WriteCarry and
 * ReadCarry save and load that array. The remaining public methods post outside harm to the hurt
 * queue and expose values to the environment.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Track A's body modules.</summary>
    public static class BodyTrack
    {
        /// <summary>
        /// Injury posted per unit of bite strength by Bitten. VENOM_DOSE likewise scales the venom
        /// dose there, and it also multiplies the body-size term of Matter.
        /// </summary>
        public const double BITE_INJURY = 14;
        public const double VENOM_DOSE = 40;

        /// <summary>The carry head: four kind maxima, glow, alarm; the taste memory
        /// follows in taste order.</summary>
        private const int CARRY_HEAD = 6;

        /// <summary>
        /// Each helper takes the next free slot by ref and advances it, so slot numbers depend on
        /// this call order and reordering renumbers every later gene. Throws if the last slot used
        /// passes 2999.
        /// </summary>
        internal static void FounderBlock(FounderBlock b)
        {
            int next = 1000;
            BodyOrgans.Founders(b, ref next);
            BodyChem.Founders(b, ref next);
            var rows = BodyRows.Rows();
            for (int i = 0; i < rows.Count; i++)
            {
                var g = rows[i];
                // A row whose organ is 0 goes to system 4 whatever SystemOfOrgan says, and a
                // negative system is stored as 0.
                int sys = Edition3.SystemOfOrgan(g.Organ);
                if (g.Organ == 0) sys = 4;
                b.AddTo(next++, sys < 0 ? 0 : sys, BodyRows.GeneOf(g, b), false);
            }
            BodyOrgans.LoopGenes(b, ref next);
            BodyPain.Founders(b, ref next);
            BodyNature.Founders(b, ref next);
            // One Act gene per name in ACT_NAMES, all in system 13, with actions numbered from 11:
            // the third name gets action 13.
            for (int i = 0; i < ACT_NAMES.Length; i++)
                b.AddTo(next++, 13,
                    new Gene { Type = GeneType.Act, Action = 11 + i,
                        Gain = 128, Header = GeneHeader.Mk(new[] { "*" }, 0) }, false);
            // next already points past the last gene added, so next - 1 is the last slot used;
            // e.g. 40 genes from 1000 end at 1039.
            if (next - 1 > 2999)
                throw new InvalidOperationException("track A's founder block ran past " +
                    "SLOT_BODY_LAST (" + (next - 1) + ")");
        }

        /// <summary>
        /// The header is tagged "*" for the given organ, with both MutDup and MutCut switched on.
        /// </summary>
        internal static GeneHeader Hdr(int organ)
        {
            var h = GeneHeader.Mk(new[] { "*" }, organ);
            h.MutDup = true;
            h.MutCut = true;
            return h;
        }

        /// <summary>
        /// WriteLocusOk accepts each of these except b:rebuild, and WriteLocus has a case for all
        /// fifteen.
        /// </summary>
        static readonly string[] WRITE = {
            "b:rebuild", "b:regen", "b:clot", "b:knit", "b:cleanse", "b:bloodMake",
            "b:purge", "b:acid", "b:filter", "b:shiver", "b:glow", "b:alarmScent",
            "h:relief", "h:block", "h:sensitise" };
        /// <summary>
        /// ReadLocus has a case for each; h:relief appears here as well as in WRITE.
        /// </summary>
        static readonly string[] READ = {
            "b:bleed", "b:wound", "b:infect", "b:fracture", "b:burn", "b:coldStress",
            "b:heatStress", "b:drown", "b:bloodLoss", "b:wear", "b:errorLoad",
            "b:moving", "b:asleep", "b:carrying", "b:tended",
            "h:cut", "h:crush", "h:heat", "h:cold", "h:chem", "h:pain", "h:reflex",
            "h:relief" };

        /// <summary>
        /// ReceptorLoci appends the WRITE table and EmitterLoci the READ table, in table order, to
        /// the caller's list.
        /// </summary>
        internal static void ReceptorLoci(List<string> l) { foreach (var s in WRITE) l.Add(s); }
        internal static void EmitterLoci(List<string> l) { foreach (var s in READ) l.Add(s); }

        /// <summary>
        /// Parses s from index at to its end as a non-negative decimal. Fails on a null string, an
        /// empty tail or any non-digit: "rate:21" from 5 gives 21, while "rate:2x" fails.
        /// </summary>
        static bool Digits(string s, int at, out int n)
        {
            n = 0;
            if (s == null || at >= s.Length) return false;
            for (int i = at; i < s.Length; i++)
            {
                char c = s[i];
                // The bound is checked before each new digit, so n stays at most 1000009 and
                // cannot overflow an int; longer numbers fail.
                if (c < '0' || c > '9' || n > 100000) return false;
                n = n * 10 + (c - '0');
            }
            return true;
        }

        /// <summary>
        /// Accepts harm and repair, every WRITE name but b:rebuild, rate:N for N of 4, 5 or 20 to
        /// 31, and clock:N for N of 17 to 39. Anything else, including rate: with no digits, is
        /// refused.
        /// </summary>
        public static bool WriteLocusOk(string locus)
        {
            if (locus == "harm" || locus == "repair") return true;
            int n;
            foreach (var s in WRITE) if (s == locus)
                return locus != "b:rebuild";
            // && binds tighter than ||, so this reads (20 to 31) or 4 or 5: rate:4 passes, rate:19
            // fails.
            if (locus.StartsWith("rate:", StringComparison.Ordinal) && Digits(locus, 5, out n))
                return n >= 20 && n <= 31 || n == 4 || n == 5;
            if (locus.StartsWith("clock:", StringComparison.Ordinal) && Digits(locus, 6, out n))
                return n >= 17 && n <= 39;
            return false;
        }

        // --- the locus surface ---

        internal static bool ReadLocus(Sim sim, string name, int organIdx, int comp, out double v)
        {
            // Every known name returns true, even when the body or hurt state is missing and v
            // stays 0. Only an unrecognised name returns false, so callers can tell the two apart.
            v = 0;
            var body = sim.Body;
            var h = body != null ? body.Hurt : null;
            switch (name)
            {
                case "b:bleed":
                    // Bleeding is scaled by 64 before C, so a bleeding value of 2 reads as 128.
                    if (h != null) v = C(h.Bleeding * 64);
                    return true;
                case "b:wound":
                    if (h != null) v = C(h.OpenArea);
                    return true;
                case "b:infect":
                    if (h != null) v = C(h.InfectLoad);
                    return true;
                case "b:fracture":
                    if (h != null) v = h.Fractured ? 255 : 0;
                    return true;
                case "b:burn":
                {
                    if (h == null) return true;
                    double sum = 0;
                    for (int i = 0; i < h.Wounds.Count; i++)
                    {
                        var w = h.Wounds[i];
                        // Only wounds of kind 6 below stage 4 count; their sizes are summed first
                        // and clamped once.
                        if (w.Kind == 6 && w.Stage < 4) sum += w.Size;
                    }
                    v = C(sum);
                    return true;
                }
                case "b:coldStress":
                    // ThermStress feeds only the side the body temperature is on relative to the
                    // set point. At exactly the set point, both cold and heat read 0.
                    v = sim.BodyTemp < Immune.SetPoint(sim) ? C(sim.ThermStress * 8) : 0;
                    return true;
                case "b:heatStress":
                    v = sim.BodyTemp > Immune.SetPoint(sim) ? C(sim.ThermStress * 8) : 0;
                    return true;
                case "b:drown":
                    if (h != null) v = C(h.LungWater);
                    return true;
                case "b:bloodLoss":
                    // Chemical 392 at 200 reads 0, at 100 reads 127.5 and at 0 reads 255. This
                    // needs the body but not the hurt state.
                    v = body != null ? C((200.0 - sim.Chem[392]) * 255 / 200.0) : 0;
                    return true;
                case "b:wear":
                    double lf;
                    // Reads the organ passed as organIdx as 255 minus its OrganLF value; an organ
                    // with no entry reads 0.
                    v = sim.OrganLF.TryGetValue(organIdx, out lf) ? C(255 - lf) : 0;
                    return true;
                case "b:errorLoad":
                    if (h != null) v = C(h.ErrorLoad);
                    return true;
                case "b:moving":
                    // Reads only when an action was taken and the organism is awake, scaled by
                    // Body.SpeedFactor.
                    v = sim.LastAction != 0 && !Mind.IsAsleep(sim)
                        ? C(255 * Body.SpeedFactor(sim)) : 0;
                    return true;
                case "b:asleep":
                    v = Mind.IsAsleep(sim) ? 255 : 0;
                    return true;
                case "b:carrying":
                    // Carrying is the link's compile state.
                    v = sim.Link != null && sim.Link.Compiling ? 255 : 0;
                    return true;
                case "b:tended":
                    if (h != null)
                    {
                        // Fades linearly over 200 bio ticks after tending: dt 0 gives 255 and dt
                        // 100 gives 127.5. A future TendedT, or dt past 200, gives 0.
                        long dt = sim.Clocks.Bio - h.TendedT;
                        v = dt < 0 || dt > 200 ? 0
                            : C(255.0 * (1 - dt / 200.0));
                    }
                    return true;
                // Cut and crush share kind maximum 0, while heat, cold and chem take 1 to 3.
                case "h:cut":
                case "h:crush":
                    v = Kind(sim, 0);
                    return true;
                case "h:heat":
                    v = Kind(sim, 1);
                    return true;
                case "h:cold":
                    v = Kind(sim, 2);
                    return true;
                case "h:chem":
                    v = Kind(sim, 3);
                    return true;
                case "h:pain":
                    if (h != null) v = C(h.Pain);
                    return true;
                case "h:reflex":
                    if (h != null) v = C(h.Reflex);
                    return true;
                case "h:relief":
                    if (h != null) v = C(h.Relief);
                    return true;
            }
            return false;
        }

        static double C(double v) { return Js.Clamp255(v); }

        /// <summary>The kind maxima live in the carry block; the bounded region caches
        /// shadow them, so the read prefers the cache.</summary>
        static double Kind(Sim sim, int k)
        {
            // Once the cache exists its kind maxima are the live values. Before that, the first
            // four carry entries are read, provided the carry holds the six-value head.
            var bb = sim.BodyB22;
            if (bb != null) return C(bb.KindMax[k]);
            var car = sim.Body != null ? sim.Body.Carry : null;
            return car != null && car.Length >= CARRY_HEAD ? C(car[k]) : 0;
        }

        /// <summary>
        /// Adds value to the named weight rather than setting it, so several writers in one tick
        /// sum. Returns true for each WRITE name, including writes dropped for a missing hurt
        /// state, and false otherwise.
        /// </summary>
        internal static bool WriteLocus(Sim sim, string name, double value, int organIdx)
        {
            var body = sim.Body;
            var h = body != null ? body.Hurt : null;
            switch (name)
            {
                case "b:rebuild":
                    // Rebuild and regen are kept per organ in the cache, for indices 0 to 63 only.
                    // Calling Cache here builds it, and consumes the carry, if it did not exist
                    // yet.
                    if (h != null && organIdx >= 0 && organIdx < 64) Cache(sim).Rebuild[organIdx] += value;
                    return true;
                case "b:regen":
                    if (h != null && organIdx >= 0 && organIdx < 64) Cache(sim).Regen[organIdx] += value;
                    return true;
                case "b:clot":
                    if (h != null) h.WClot += value;
                    return true;
                case "b:knit":
                    if (h != null) h.WKnit += value;
                    return true;
                case "b:cleanse":
                    if (h != null) h.WCleanse += value;
                    return true;
                case "b:bloodMake":
                    if (h != null) h.WBloodMake += value;
                    return true;
                case "b:purge":
                    if (h != null) h.WPurge += value;
                    return true;
                case "b:acid":
                    if (h != null) h.WAcid += value;
                    return true;
                case "b:filter":
                    if (h != null) h.WFilter += value;
                    return true;
                case "b:shiver":
                    if (h != null) h.WShiver += value;
                    return true;
                case "b:glow":
                    if (h != null) h.WGlow += value;
                    return true;
                case "b:alarmScent":
                    if (h != null) h.WAlarm += value;
                    return true;
                case "h:relief":
                    if (h != null) h.WRelief += value;
                    return true;
                case "h:block":
                    if (h != null) h.WBlock += value;
                    return true;
                case "h:sensitise":
                    if (h != null) h.WSensitise += value;
                    return true;
            }
            return false;
        }

        internal static void Act(Sim sim, int action, double sp)
        {
            BodyCare.Act(sim, action, sp);
        }

        /// <summary>
        /// This is BodyCare's array object itself, so both names see the same entries. The body
        /// track defines no stimuli.
        /// </summary>
        public static readonly string[] ACT_NAMES = BodyCare.ACT_NAMES;
        public static readonly string[] STIM_NAMES = new string[0];

        /// <summary>
        /// Each gene hook sends Nociceptor genes to BodyPain and every other gene type to
        /// BodyNature.
        /// </summary>
        public static int[] GeneSanitize(GeneType t, int[] v)
        {
            return t == GeneType.Nociceptor ? BodyPain.Sanitize(v) : BodyNature.Sanitize(v);
        }
        public static bool GeneSameShape(Gene a, Gene b)
        {
            return a.Type == GeneType.Nociceptor
                ? BodyPain.SameShape(a, b) : BodyNature.SameShape(a, b);
        }
        public static int[] GeneMerge(GeneType t, int[] b, int[] o)
        {
            return t == GeneType.Nociceptor ? BodyPain.Merge(b, o) : BodyNature.Merge(b, o);
        }
        /// <summary>
        /// Only the nociceptor point mutation receives stepAbs; BodyNature.Point is called without
        /// it.
        /// </summary>
        internal static void GenePoint(Allele a, GeneRng rng, Func<long, int, int> stepAbs,
            MutationRecord rec)
        {
            if (a.Gene.Type == GeneType.Nociceptor) BodyPain.Point(a, rng, stepAbs, rec);
            else BodyNature.Point(a, rng, rec);
        }
        /// <summary>
        /// For genes other than nociceptors, a jump is BodyNature's point mutation, the same call
        /// GenePoint makes.
        /// </summary>
        internal static void GeneJump(Allele a, GeneRng rng, MutationRecord rec)
        {
            if (a.Gene.Type == GeneType.Nociceptor) BodyPain.Jump(a, rng, rec);
            else BodyNature.Point(a, rng, rec);
        }
        public static string GeneText(GeneType t, int[] v)
        {
            return t == GeneType.Nociceptor ? BodyPain.Text(v) : BodyNature.Text(v);
        }

        // --- the biotick slot ---

        public static void Biotick(Sim sim)
        {
            var body = sim.Body;
            if (body == null || body.Hurt == null || !sim.Alive) return;
            // Cache is built before any step, so the carried state is restored into it and the
            // carry dropped before the tongue compares tastes.
            var cache = Cache(sim);
            var h = body.Hurt;
            // The tongue reads this tick's chemical rises first, then the hurt, pain, organelle
            // and closure steps run. Only after these do Writes and Fidelity apply the accumulated
            // effects.
            Tongue(sim, cache);
            Hurt.Step(sim);
            BodyPain.Step(sim);
            BodyOrganelles.Step(sim, cache);
            BodyClosure.Step(sim);
            Writes(sim, h, cache);
            Fidelity(sim);
            BodyCare.Fade(h);
            // ClearWrites runs last, after every step in this tick that reads the weights.
            h.ClearWrites();
        }

        /// <summary>The whole-body effects of the accumulated weights.</summary>
        static void Writes(Sim sim, HurtLife h, BodyCache cache)
        {
            var imm = Immune.Of(sim);
            if (imm != null && (h.WAcid > 0 || h.WFilter > 0))
            {
                // With both weights at 255 and efficiencies of 1, acid is 4 and filter 1.5. An
                // infection with Trop 3 loses (int)5.5 = 5 and any other loses 1; sums below 1
                // kill nothing.
                double acid = h.WAcid / 255.0 * 4 * Body.Eff(sim, 17);
                double filter = h.WFilter / 255.0 * 1.5 * Body.Eff(sim, 23);
                for (int i = 0; i < imm.Inf.Length; i++)
                {
                    var inf = imm.Inf[i];
                    if (inf == null) continue;
                    int kill = (int)(filter + (inf.G.Trop == 3 ? acid : 0));
                    // Math.Max keeps each load at 1 or above, so these weights alone never bring a
                    // load below 1.
                    if (kill > 0) inf.Load = Math.Max(1, inf.Load - kill);
                }
            }
            if (h.WShiver > 0)
            {
                // Strength is capped at full once WShiver reaches 255. At full strength and
                // efficiency 1, shivering spends 0.15 of chemical 1 to raise body temperature by
                // 0.3.
                double heat = Math.Min(1, h.WShiver / 255.0) * Body.Eff(sim, 8);
                double burn = heat * 0.15;
                // Without enough of chemical 1 to pay the whole burn, no heat is made and nothing
                // is spent.
                if (sim.Chem[1] > burn)
                {
                    sim.Chem[1] = (float)(sim.Chem[1] - burn);
                    sim.BodyTemp += heat * 0.3;
                }
            }
            // Glow and alarm are overwritten each tick from the current weights, capped at 255
            // before efficiency scaling, rather than accumulating.
            cache.Glow = Math.Min(255, h.WGlow) * Body.Eff(sim, 36);
            cache.Alarm = Math.Min(255, h.WAlarm) * Body.Eff(sim, 35);
        }

        /// <summary>The tongue: a rise in a tasted chemical fires its taste.</summary>
        static void Tongue(Sim sim, BodyCache cache)
        {
            float[] chem = sim.Chem;
            double eff = Body.Eff(sim, 31);
            double sour = 0, salt = 0, bitter = 0, sweet = 0;
            // Each tasted chemical's rise since the previous tick is summed into one of four
            // tastes: kind 1 sour, 2 salt, 3 bitter, any other kind sweet. Falls are ignored.
            for (int i = 0; i < cache.Tastes.Length; i++)
            {
                int id = cache.Tastes[i];
                double cur = chem[id];
                double risePd = cur - cache.TastePrev[i];
                // The previous value is updated on every pass, even on a fall and even at zero
                // efficiency, so a rise seen while the tongue is off is never fired later.
                cache.TastePrev[i] = (float)cur;
                if (risePd <= 0) continue;
                switch (cache.TasteOf[i])
                {
                    case 1: sour += risePd; break;
                    case 2: salt += risePd; break;
                    case 3: bitter += risePd; break;
                    default: sweet += risePd; break;
                }
            }
            if (eff <= 0) return;
            // Each taste adds eight times its rise, times efficiency, to its own chemical from 384
            // to 387; a rise of 2 at efficiency 0.5 adds 8. Cache keeps these four out of the
            // tasted list.
            if (sour > 0) chem[384] =
                (float)Js.Clamp255(chem[384] + sour * 8 * eff);
            if (salt > 0) chem[385] =
                (float)Js.Clamp255(chem[385] + salt * 8 * eff);
            if (bitter > 0) chem[386] =
                (float)Js.Clamp255(chem[386] + bitter * 8 * eff);
            if (sweet > 0) chem[387] =
                (float)Js.Clamp255(chem[387] + sweet * 8 * eff);
        }

        /// <summary>Copy fidelity: the young's fidelity is paid for from the comm chemical.</summary>
        static void Fidelity(Sim sim)
        {
            var link = sim.Link;
            // Runs only while the link is compiling young and the plan has organ definition 2,
            // whose clock rate enters the cost.
            if (link == null || !link.Compiling || link.Young == null) return;
            BioOrganDef def;
            if (sim.Plan == null || !sim.Plan.OrganDefs.TryGetValue(2, out def)) return;
            int perm = 0;
            // A young's permille is the sum over its two gamete configurations. The largest such
            // sum over all young is used, not the total.
            for (int i = 0; i < link.Young.Count; i++)
            {
                var y = link.Young[i];
                var b = y != null && y.Genome != null ? y.Genome.Birth : null;
                if (b == null) continue;
                int mine = 0;
                for (int g = 0; g < 2; g++)
                {
                    var c = b.GameteConfigs[g];
                    if (c != null) mine += c.FidelityPermille;
                }
                if (mine > perm) perm = mine;
            }
            if (perm <= 0) return;
            // With perm 1000, clock rate 1 and a Kleiber factor of 1, the cost is 0.025 of
            // chemical 2 per tick.
            double cost = 0.025 * def.ClockRate * Body.Kleiber(sim) * perm / 1000.0;
            double comm = sim.Chem[2];
            if (comm >= cost) sim.Chem[2] = (float)(comm - cost);
            else
            {
                // When chemical 2 falls short it is emptied, and Body.Damage is called for 2 with
                // an amount scaled by the unpaid share: 0.02 with nothing paid, 0.01 with half
                // paid.
                sim.Chem[2] = 0;
                Body.Damage(sim, 2, 0, 0.02 * (1 - comm / cost));
            }
        }

        /// <summary>The blood going below the minimum is death by ordinary rule.</summary>
        internal static void BloodFailure(Sim sim)
        {
            // Sets the death cause only for a living organism with no cause yet. It needs organ 22
            // in the plan and an OrganLF entry at or below 0; a missing entry leaves it alive.
            if (!sim.Alive || sim.DeathFlag != null) return;
            double lf;
            if (sim.Plan == null || !sim.Plan.OrganDefs.ContainsKey(22)
                || !sim.OrganLF.TryGetValue(22, out lf) || lf > 0) return;
            sim.DeathFlag = Body.FailureCause(sim, 22);
        }

        public static BodyCache Cache(Sim sim)
        {
            // Builds the cache once from the genome and stores it on sim.BodyB22, where every
            // later call and reader finds it.
            var c = sim.BodyB22;
            if (c != null) return c;
            c = new BodyCache();
            var g = sim.Genome;
            var noci = new List<int[]>[16];
            var cut = new bool[512];
            if (g != null) for (int i = 0; i < g.Genes.Count; i++)
            {
                var gene = g.Genes[i];
                if (gene.Type == GeneType.Nociceptor)
                {
                    int[] v = BodyPain.Sanitize(gene.Vals);
                    // Sanitized nociceptor values are bucketed by v[0]*4 + v[1] into the 16 lists;
                    // e.g. 2 and 3 land in bucket 11.
                    int k = v[0] * 4 + v[1];
                    (noci[k] ?? (noci[k] = new List<int[]>())).Add(v);
                }
                else if (gene.Type == GeneType.Receptor && gene.Locus == "b:rebuild")
                    c.HasRebuild = true;
                else if (gene.Type == GeneType.Receptor && gene.Locus == "harm"
                    && gene.Chem >= 0 && gene.Chem < cut.Length)
                    cut[gene.Chem] = true;
            }
            // Empty buckets stay null rather than becoming empty arrays.
            for (int k = 0; k < noci.Length; k++)
                c.Noci[k] = noci[k] != null ? noci[k].ToArray() : null;
            if (sim.Diploid != null)
            {
                var tox = new List<int>();
                var taste = new List<int>();
                var kind = new List<int>();
                foreach (var kv in OpenGenes.ChemTable(sim.Diploid))
                {
                    var def = kv.Value;
                    if (def.Id < 0 || def.Id >= 512) continue;
                    // Toxins are stored flat as id, organ, harm triples. They cover ids 64 to 511
                    // with no harm-receptor cut, a toxic organ in 0 to 63 and positive harm.
                    if (def.Id >= 64 && !cut[def.Id] && def.ToxOrgan >= 0
                        && def.ToxOrgan < 64 && def.Harm > 0)
                    { tox.Add(def.Id); tox.Add(def.ToxOrgan); tox.Add(def.Harm); }
                    // Tasted chemicals need id 16 or above and must lie outside 384 to 387, the
                    // four outputs the tongue writes.
                    if (def.Taste != 0 && def.Id >= 16
                        && (def.Id < 384 || def.Id > 387))
                    { taste.Add(def.Id); kind.Add(def.Taste); }
                }
                c.Toxins = tox.ToArray();
                c.Tastes = taste.ToArray();
                c.TasteOf = kind.ToArray();
                // Previous values start at the current levels, so the first tongue pass sees no
                // rise.
                c.TastePrev = new float[c.Tastes.Length];
                for (int i = 0; i < c.Tastes.Length; i++) c.TastePrev[i] = sim.Chem[c.Tastes[i]];
            }
            var b = sim.Body;
            var car = b != null ? b.Carry : null;
            // The head restores kind maxima, glow and alarm. The taste memory is restored only
            // when the carry length equals the head plus the current taste count; otherwise the
            // seeded current levels stand.
            if (car != null && car.Length >= CARRY_HEAD)
            {
                for (int i = 0; i < 4; i++) c.KindMax[i] = car[i];
                c.Glow = car[4];
                c.Alarm = car[5];
                if (car.Length == CARRY_HEAD + c.Tastes.Length)
                    for (int i = 0; i < c.Tastes.Length; i++) c.TastePrev[i] = (float)car[CARRY_HEAD + i];
            }
            sim.BodyB22 = c;
            // The carry is dropped once absorbed, so Kind, Glow, AlarmScent and WriteCarry read
            // the cache from now on.
            if (b != null) b.Carry = null;
            if (BodyNature.Of(sim) != null)
            {
                // The nature caches are dropped and rebuilt against this genome.
                sim.NatureCache = null;
                sim.TasteCache = null;
                Nature.Of(sim);
            }
            return c;
        }

        // --- the environment's basement functions ---

        /// <summary>The minimal override's posts: an animal's bite and its venom.</summary>
        public static void Bitten(Sim sim, double strength, double venom, string by)
        {
            // !(strength > 0) also turns away NaN. A bite posts kind 1 injury of strength times
            // 14, and venom a kind 11 post of venom times 40 of chemical 294, both with the same
            // cause text.
            if (sim == null || !(strength > 0)) return;
            string c = by != null ? "a bite of the " + by : "a bite";
            Hurt.Post(sim, 1, -1, strength * BITE_INJURY, 0, c);
            if (venom > 0) Hurt.Post(sim, 11, -1, venom * VENOM_DOSE,
                294, c);
        }

        /// <summary>The basement entry for a sting from the outside.</summary>
        public static void Stung(Sim sim, int chem, double dose, string by)
        {
            Hurt.Post(sim, 11, -1, dose, chem, by);
        }

        /// <summary>Something swallowed, into the hurt queue.</summary>
        public static void Swallowed(Sim sim, int chem, double dose, string by)
        {
            // A non-negative chem posts as kind 17 and a negative one as kind 10, both with -2 as
            // the second argument, where bites and stings pass -1.
            Hurt.Post(sim, chem >= 0 ? 17 : 10,
                -2, dose, chem, by);
        }

        // --- the hooks ---

        public static double Mobility(Sim sim) { var h = Hurt.Of(sim); return h == null ? 1.0 : h.Mobility; }
        /// <summary>
        /// Open area is capped at 255. With no hurt state, mobility is 1 and the open wound is 0.
        /// </summary>
        public static double WoundOpen(Sim sim)
        { var h = Hurt.Of(sim); return h == null ? 0 : Math.Min(255.0, h.OpenArea); }

        /// <summary>The decomposition amount: what of the body is left to be food.</summary>
        public static double Matter(Sim sim)
        {
            // Only a dead body has matter; a living one, or one with no body, yields 0.
            if (sim == null || sim.Alive || sim.Body == null) return 0;
            var c = sim.Chem;
            // Sums five chemicals, half of chemical 392, and the body size times the 40 of
            // VENOM_DOSE.
            return (double)c[46] + c[207] + c[48]
                + c[47] + c[24] + c[392] * 0.5
                + VENOM_DOSE * sim.Body.Size;
        }

        /// <summary>
        /// Both read the cache when it exists. Otherwise Waiting falls back to carry entries 5 and
        /// 4, so saved values still show before the cache is built.
        /// </summary>
        public static double AlarmScent(Sim sim)
        { var c = sim != null ? sim.BodyB22 : null; return c != null ? c.Alarm : Waiting(sim, 5); }
        public static double Glow(Sim sim)
        { var c = sim != null ? sim.BodyB22 : null; return c != null ? c.Glow : Waiting(sim, 4); }
        /// <summary>
        /// Returns 0 when there is no carry or it is shorter than the six-value head.
        /// </summary>
        static double Waiting(Sim sim, int at)
        { var car = sim != null && sim.Body != null ? sim.Body.Carry : null; return car != null && car.Length >= CARRY_HEAD ? car[at] : 0; }

        /// <summary>The carry trailer: written only when something is set; a carry still
        /// waiting for the cache is passed through as it stands.</summary>
        internal static void WriteCarry(Json.W w, Sim sim)
        {
            var body = sim.Body;
            if (body == null) return;
            var c = sim.BodyB22;
            // Without a cache the carry has not been absorbed, so it is written back unchanged,
            // provided it holds the full head.
            if (c == null)
            {
                var car = body.Carry;
                if (car != null && car.Length >= CARRY_HEAD)
                {
                    w.Key("carry").Arr();
                    for (int i = 0; i < car.Length; i++) w.Dbl(car[i]);
                    w.EndArr();
                }
                return;
            }
            // Writes only if a kind maximum, the glow or the alarm is nonzero, or some taste
            // memory differs from its chemical's current level.
            bool on = c.Glow != 0 || c.Alarm != 0;
            for (int i = 0; i < 4 && !on; i++) on = c.KindMax[i] != 0;
            bool rest = false;
            for (int i = 0; i < c.Tastes.Length && !rest; i++)
                rest = c.TastePrev[i] != sim.Chem[c.Tastes[i]];
            if (!on && !rest) return;
            w.Key("carry").Arr().Dbl(c.KindMax[0]).Dbl(c.KindMax[1]).Dbl(c.KindMax[2])
                .Dbl(c.KindMax[3]).Dbl(c.Glow).Dbl(c.Alarm);
            // The taste tail follows only when some memory differs. Without a tail, a reload
            // leaves the memory at the current levels.
            if (rest) for (int i = 0; i < c.Tastes.Length; i++) w.Dbl(c.TastePrev[i]);
            w.EndArr();
        }

        /// <summary>The trailer's read under its own limits: six to six-plus-512 values,
        /// bounded. Returns null for a shape that fits neither layout.</summary>
        internal static double[] ReadCarry(object src)
        {
            var a = Json.AsArr(src);
            // Accepts anything from the bare six-value head to the head plus 512 taste values.
            if (a == null || a.Count < CARRY_HEAD || a.Count > CARRY_HEAD + 512) return null;
            var o = new double[a.Count];
            // Each entry goes through Json.ClampNum with bounds 0 and 1e6.
            for (int i = 0; i < o.Length; i++) o[i] = Json.ClampNum(a[i], 0, 1e6, 0);
            return o;
        }
    }
}
