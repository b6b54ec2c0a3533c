/*
 * Runs the body's part of the organism: injuries, pain, taste, care acts and the loci that genes
 * use to read or write body state. FounderBlock lays down the body's founder genes in numbered
 * slots from 1000 upward. Biotick runs once per biological tick. First it turns rises in taste
 * chemicals into taste signals. Then it steps hurt, pain, organelles and closure, and applies the
 * writes that receptors gathered in HurtLife's W fields. Last it fades care and clears those
 * writes, so each tick's writes start from zero. Cache builds a per-sim BodyCache lazily once and
 * stores it on the sim; later calls and readers such as Glow and AlarmScent use it.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // The body track: wounds, pain, tastes, care acts and the body's receptor and emitter loci.
    public static class BodyTrack
    {
        public const double BITE_INJURY = 14.0;
        public const double VENOM_DOSE  = 40.0;

        internal static void FounderBlock(FounderBlock b)
        {
            // The slot is passed by ref through each sub-builder, so founder genes take
            // consecutive slots starting at 1000, in the order shown.
            int slot = 1000;
            BodyOrgans.Founders(b, ref slot);
            BodyChem.Founders(b, ref slot);
            var rows = BodyRows.Rows();
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                int typ = Edition3.SystemOfOrgan(row.Organ);
                // A row with organ 0 is forced to type 4, and a negative system from SystemOfOrgan
                // becomes 0.
                if (row.Organ == 0) typ = 4;
                b.AddTo(slot++, typ < 0 ? 0 : typ, BodyRows.GeneOf(row, b), false);
            }
            BodyOrgans.LoopGenes(b, ref slot);
            BodyPain.Founders(b, ref slot);
            BodyNature.Founders(b, ref slot);
            // Adds one Act gene per body act name under type 13, numbered from 11 upward. This
            // matches the 11 to 19 span that B22Hooks.Act routes to the body.
            for (int a = 0; a < ACT_NAMES.Length; a++)            // body acts are operations
                b.AddTo(slot++, 13, new Gene { Type = GeneType.Act, Action = 11 + a,
                                               Gain = 128, Header = GeneHeader.Mk(new string[] { "*" }, 0) }, false);
            // The last slot used must be no higher than 2999. Otherwise the build stops with an
            // exception.
            if (slot - 1 > 2999)
                throw new InvalidOperationException(
                    "track A's founder block ran past SLOT_BODY_LAST (" + (slot - 1) + ")");
        }

        internal static GeneHeader Hdr(int organ)
        {
            // The header is for the given organ, with duplication and cutting mutations turned on.
            var h = GeneHeader.Mk(new string[] { "*" }, organ);
            h.MutDup = true;
            h.MutCut = true;
            return h;
        }

        internal static void ReceptorLoci(List<string> l)
        {
            // The receptor list gets the names WriteLocus accepts, and the emitter list gets the
            // names ReadLocus serves.
            for (int i = 0; i < WRITE.Length; i++) l.Add(WRITE[i]);
        }
        internal static void EmitterLoci(List<string> l)
        {
            for (int i = 0; i < READ.Length; i++) l.Add(READ[i]);
        }

        static bool Digits(string s, int at, out int n)
        {
            n = 0;
            if (s == null || at >= s.Length) return false;
            for (int i = at; i < s.Length; i++)
            {
                char c = s[i];
                // Stops once n passes 100000, before it is multiplied again, so long digit runs
                // can't overflow. An empty tail or any non-digit returns false.
                if (c < '0' || c > '9' || n > 100000) return false;
                n = n * 10 + (c - '0');
            }
            return true;
        }

        public static bool WriteLocusOk(string locus)
        {
            // "harm" and "repair" are allowed here though they are not in WRITE. Every WRITE name
            // except "b:rebuild" is allowed.
            if (locus == "harm" || locus == "repair") return true;
            for (int i = 0; i < WRITE.Length; i++)
                if (WRITE[i] == locus) return locus != "b:rebuild";
            // "rate:21" parses to 21 and is allowed. "rate:6" and "rate:2x" are refused.
            if (locus.StartsWith("rate:", StringComparison.Ordinal) && Digits(locus, 5, out int rate))
                return rate >= 20 && rate <= 31
                    || rate == 4
                    || rate == 5;
            if (locus.StartsWith("clock:", StringComparison.Ordinal) && Digits(locus, 6, out int cl))
                return cl >= 17 && cl <= 39;
            return false;
        }

        internal static bool ReadLocus(Sim sim, string name, int organIdx, int comp, out double v)
        {
            v = 0.0;
            BodyLife body = sim.Body;
            HurtLife h = body != null ? body.Hurt : null;
            // Every known name returns true even when the hurt state is missing; the value then
            // stays 0. Only unknown names return false. Values pass through C, which clamps them
            // to 0..255.
            switch (name)
            {
                case "b:bleed":      if (h != null) v = C(h.Bleeding * 64.0); return true;
                case "b:wound":      if (h != null) v = C(h.OpenArea); return true;
                case "b:infect":     if (h != null) v = C(h.InfectLoad); return true;
                case "b:fracture":   if (h != null) v = h.Fractured ? 255.0 : 0.0; return true;
                case "b:burn":
                    if (h != null)
                    {
                        // Sums the sizes of kind 6 wounds still below stage 4.
                        double burns = 0.0;                 // the un-healed area
                        for (int i = 0; i < h.Wounds.Count; i++)
                            if (h.Wounds[i].Kind == 6 && h.Wounds[i].Stage < 4)
                                burns += h.Wounds[i].Size;
                        v = C(burns);
                    }
                    return true;
                case "b:coldStress":
                    // Thermal stress shows on one side only, depending on whether body temperature
                    // is below or above the set point. At the set point, both cold and heat read
                    // 0.
                    v = sim.BodyTemp < Immune.SetPoint(sim) ? C(sim.ThermStress * 8.0) : 0.0;
                    return true;
                case "b:heatStress":
                    v = sim.BodyTemp > Immune.SetPoint(sim) ? C(sim.ThermStress * 8.0) : 0.0;
                    return true;
                case "b:drown":      if (h != null) v = C(h.LungWater); return true;
                // Chem slot 392 at 200 reads 0, and each unit below adds 1.275. A level of 150
                // gives 63.75.
                case "b:bloodLoss":  v = body != null ? C((200.0 - sim.Chem[392]) * 255.0 / 200.0) : 0.0;
                                                               return true;
                case "b:wear":
                    double lf;
                    // Reads 255 minus the organ's LF for organIdx. An organ with no LF entry reads
                    // 0.
                    v = sim.OrganLF.TryGetValue(organIdx, out lf) ? C(255.0 - lf) : 0.0;
                    return true;
                case "b:errorLoad":  if (h != null) v = C(h.ErrorLoad); return true;
                case "b:moving":     v = sim.LastAction != 0 && !Mind.IsAsleep(sim)
                                       ? C(255.0 * Body.SpeedFactor(sim)) : 0.0;
                                                               return true;
                case "b:asleep":     v = Mind.IsAsleep(sim) ? 255.0 : 0.0; return true;
                case "b:carrying":   v = sim.Link != null && sim.Link.Compiling ? 255.0 : 0.0; return true;
                case "b:tended":
                    if (h != null)
                    {
                        long since = sim.Clocks.Bio - h.TendedT;
                        // Fades linearly over 200 bio ticks after TendedT. For example, 50 ticks
                        // later it gives 255 * 0.75 = 191.25. A negative gap, or one past 200,
                        // reads 0.
                        v = since < 0 || since > 200 ? 0.0
                                                     : C(255.0 * (1.0 - since / 200.0));
                    }
                    return true;
                case "h:cut":
                // Cut and crush both read kind slot 0.
                case "h:crush":      v = Kind(sim, 0); return true;
                case "h:heat":       v = Kind(sim, 1); return true;
                case "h:cold":       v = Kind(sim, 2); return true;
                case "h:chem":       v = Kind(sim, 3); return true;
                case "h:pain":       if (h != null) v = C(h.Pain); return true;
                case "h:reflex":     if (h != null) v = C(h.Reflex); return true;
                case "h:relief":     if (h != null) v = C(h.Relief); return true;
            }
            return false;
        }

        static double C(double v) => Js.Clamp255(v);

        static double Kind(Sim sim, int k)
        {
            // Reads the cache field directly, without building it, so it reads 0 until Cache has
            // run for this sim.
            var bc = sim.BodyB22;
            return bc == null ? 0.0 : C(bc.KindMax[k]);
        }

        internal static bool WriteLocus(Sim sim, string name, double value, int organIdx)
        {
            BodyLife body = sim.Body;
            HurtLife h = body != null ? body.Hurt : null;
            // Writes add to the tick's totals rather than replace them, so several receptors on
            // one locus sum. Biotick clears the W fields after using them. Known names return true
            // even when nothing was stored.
            switch (name)
            {
                // Rebuild and regen are kept per organ in the cache, for organ indices 0 to 63;
                // other indices are ignored. Cache builds the cache if it does not exist yet.
                case "b:rebuild":    if (h != null && organIdx >= 0 && organIdx < 64)
                                         Cache(sim).Rebuild[organIdx] += value; return true;
                case "b:regen":      if (h != null && organIdx >= 0 && organIdx < 64)
                                         Cache(sim).Regen[organIdx] += value; return true;
                case "b:clot":       if (h != null) h.WClot += value; return true;
                case "b:knit":       if (h != null) h.WKnit += value; return true;
                case "b:cleanse":    if (h != null) h.WCleanse += value; return true;
                case "b:bloodMake":  if (h != null) h.WBloodMake += value; return true;
                case "b:purge":      if (h != null) h.WPurge += value; return true;
                case "b:acid":       if (h != null) h.WAcid += value; return true;
                case "b:filter":     if (h != null) h.WFilter += value; return true;
                case "b:shiver":     if (h != null) h.WShiver += value; return true;
                case "b:glow":       if (h != null) h.WGlow += value; return true;
                case "b:alarmScent": if (h != null) h.WAlarm += value; return true;
                case "h:relief":     if (h != null) h.WRelief += value; return true;
                case "h:block":      if (h != null) h.WBlock += value; return true;
                case "h:sensitise":  if (h != null) h.WSensitise += value; return true;
            }
            return false;
        }

        internal static void Act(Sim sim, int action, double sp) => BodyCare.Act(sim, action, sp);

        public static int[] GeneSanitize(GeneType t, int[] v)
        {
            // Nociceptor genes go to BodyPain, and every other body-owned type goes to BodyNature.
            if (t == GeneType.Nociceptor) return BodyPain.Sanitize(v);
            return BodyNature.Sanitize(v);
        }

        public static bool GeneSameShape(Gene a, Gene b)
        {
            if (a.Type != GeneType.Nociceptor) return BodyNature.SameShape(a, b);
            return BodyPain.SameShape(a, b);
        }

        public static int[] GeneMerge(GeneType t, int[] b, int[] o)
        {
            if (t != GeneType.Nociceptor) return BodyNature.Merge(b, o);
            return BodyPain.Merge(b, o);
        }

        internal static void GenePoint(Allele a, GeneRng rng, Func<long, int, int> stepAbs, MutationRecord rec)
        {
            if (a.Gene.Type == GeneType.Nociceptor) BodyPain.Point(a, rng, stepAbs, rec);
            else BodyNature.Point(a, rng, rec);
        }

        internal static void GeneJump(Allele a, GeneRng rng, MutationRecord rec)
        {
            if (a.Gene.Type == GeneType.Nociceptor) BodyPain.Jump(a, rng, rec);
            else BodyNature.Point(a, rng, rec);
        }

        public static string GeneText(GeneType t, int[] v)
        {
            if (t != GeneType.Nociceptor) return BodyNature.Text(v);
            return BodyPain.Text(v);
        }

        public static void Biotick(Sim sim)
        {
            BodyLife body = sim.Body;
            // Does nothing for a sim without a body or hurt state, or one that is not alive.
            if (body == null || body.Hurt == null || !sim.Alive) return;
            BodyCache bc = Cache(sim);
            HurtLife h = body.Hurt;
            // Taste deltas are taken first, against the levels stored in the cache.
            Tongue(sim, bc);
            Hurt.Step(sim);
            BodyPain.Step(sim);
            BodyOrganelles.Step(sim, bc);
            BodyClosure.Step(sim);
            // Gathered writes are applied after the hurt, pain, organelle and closure steps.
            // Fading and clearing come last, so the next tick's receptor writes build from zero.
            Writes(sim, h, bc);
            Fidelity(sim);
            BodyCare.Fade(h);
            h.ClearWrites();
        }

        static void Writes(Sim sim, HurtLife h, BodyCache cache)
        {
            ImmuneLife a = Immune.Of(sim);
            if (a != null)
            {
                if (h.WAcid > 0.0 || h.WFilter > 0.0)
                {
                    // Acid works only on infections whose G.Trop is 3, while filtering works on
                    // all of them. With both writes at 255 and both Eff values at 1, a Trop 3
                    // infection loses (int)5.5 = 5 and the others lose (int)1.5 = 1. A drain never
                    // takes a load below 1.
                    double acid = h.WAcid / 255.0 * 4.0 * Body.Eff(sim, 17);
                    double filt = h.WFilter / 255.0 * 1.5 * Body.Eff(sim, 23);
                    for (int i = 0; i < a.Inf.Length; i++)
                    {
                        var inf = a.Inf[i]; if (inf == null) continue;
                        int drain = (int)(filt + (inf.G.Trop == 3 ? acid : 0.0));
                        if (drain > 0) inf.Load = Math.Max(1, inf.Load - drain);
                    }
                }
            }
            if (h.WShiver > 0.0)
            {
                // The shiver fraction is capped at 1 and scaled by organ 8's effect. It burns 0.15
                // * frac of chem slot 1 and warms the body by 0.3 * frac. This happens only when
                // slot 1 holds strictly more than the burn.
                double frac = Math.Min(1.0, h.WShiver / 255.0) * Body.Eff(sim, 8);
                double burn = frac * 0.15;
                if (sim.Chem[1] > burn) { sim.Chem[1] = (float)(sim.Chem[1] - burn); sim.BodyTemp += frac * 0.3; }
            }
            // Glow and alarm are capped at 255 and set fresh each tick, so a tick with no writes
            // drops them to 0. Glow() and AlarmScent() read them back.
            cache.Glow = Math.Min(255.0, h.WGlow) * Body.Eff(sim, 36);
            cache.Alarm = Math.Min(255.0, h.WAlarm) * Body.Eff(sim, 35);
        }

        static void Tongue(Sim sim, BodyCache cache)
        {
            float[] c = sim.Chem; double reach = Body.Eff(sim, 31);
            double st = 0.0, sa = 0.0, so = 0.0, si = 0.0;   // positive deltas only
            for (int i = 0; i < cache.Tastes.Length; i++)
            {
                int id = cache.Tastes[i];
                double v = c[id], d = v - cache.TastePrev[i];
                // The previous level is updated for every taste, even falls and ticks where reach
                // is 0, so a later rise is measured from the latest level.
                cache.TastePrev[i] = (float)v;
                if (d <= 0.0) continue;
                switch (cache.TasteOf[i]) { case 1: st += d; break; case 2: sa += d; break;
                                            case 3: so += d; break; default: si += d; break; }
            }
            if (reach <= 0.0) return;
            // The summed rises for each taste kind go into chem slots 384 to 387, at 8 times
            // reach, clamped to 255. A kind 1 rise of 2 with reach 0.5 adds 8 to slot 384.
            if (st > 0.0) c[384] = (float)Js.Clamp255(c[384] + st * 8.0 * reach);
            if (sa > 0.0) c[385] = (float)Js.Clamp255(c[385] + sa * 8.0 * reach);
            if (so > 0.0) c[386] = (float)Js.Clamp255(c[386] + so * 8.0 * reach);
            if (si > 0.0) c[387] = (float)Js.Clamp255(c[387] + si * 8.0 * reach);
        }

        static void Fidelity(Sim sim)
        {
            LinkLife link = sim.Link;
            // Runs only while the link is compiling and has a young list, and only if the plan
            // defines organ 2.
            if (link == null || !link.Compiling || link.Young == null) return;
            BioOrganDef od;
            if (sim.Plan == null || !sim.Plan.OrganDefs.TryGetValue(2, out od)) return;
            int rate = 0;
            for (int i = 0; i < link.Young.Count; i++)
            {
                var y = link.Young[i]; var die = y != null && y.Genome != null ? y.Genome.Birth : null;
                if (die == null) continue;
                int pm = 0;
                // Each young's rate is the sum of FidelityPermille over its two gamete configs,
                // and the largest rate among the young is used.
                for (int g = 0; g < 2; g++) if (die.GameteConfigs[g] != null) pm += die.GameteConfigs[g].FidelityPermille;
                if (pm > rate) rate = pm;
            }
            if (rate <= 0) return;
            // For example, a rate of 500 with ClockRate 1 and Kleiber 1 burns 0.0125 of chem slot
            // 2.
            double burn = 0.025 * od.ClockRate * Body.Kleiber(sim) * rate / 1000.0;
            double have = sim.Chem[2];
            if (have >= burn) { sim.Chem[2] = (float)(have - burn); return; }
            // If the slot can't cover the burn, it is emptied and organ 2 is damaged in proportion
            // to the shortfall, up to 0.02 when the slot was already empty.
            sim.Chem[2] = 0f;
            Body.Damage(sim, 2, 0, 0.02 * (1.0 - have / burn));
        }

        internal static void BloodFailure(Sim sim)
        {
            // Sets a death cause only for a living sim with no cause yet, whose plan defines organ
            // 22 and whose recorded LF for organ 22 is 0 or below.
            if (!sim.Alive || sim.DeathFlag != null) return;
            double lf;
            if (sim.Plan == null || !sim.Plan.OrganDefs.ContainsKey(22)) return;
            if (!sim.OrganLF.TryGetValue(22, out lf) || lf > 0.0) return;
            sim.DeathFlag = Body.FailureCause(sim, 22);
        }

        public static BodyCache Cache(Sim sim)
        {
            BodyCache c = sim.BodyB22;
            // The cache is built once per sim. After that, the stored instance is returned as it
            // is.
            if (c != null) return c;
            c = new BodyCache();
            Genome g = sim.Genome;
            var noci = new List<int[]>[16];
            bool[] seen = new bool[512];
            if (g != null)
                for (int i = 0; i < g.Genes.Count; i++)
                {
                    Gene x = g.Genes[i];
                    if (x.Type == GeneType.Nociceptor)
                    {
                        var v = BodyPain.Sanitize(x.Vals);
                        // Nociceptor genes are put in 16 buckets by v[0] * 4 + v[1], so v[0] = 2
                        // and v[1] = 1 go to bucket 9. Buckets with no genes stay null.
                        int b0 = v[0] * 4 + v[1];
                        if (noci[b0] == null) noci[b0] = new List<int[]>();
                        noci[b0].Add(v);
                    }
                    else if (x.Type == GeneType.Receptor && x.Locus == "b:rebuild") c.HasRebuild = true;
                    else if (x.Type == GeneType.Receptor && x.Locus == "harm" && x.Chem >= 0 && x.Chem < 512)
                        seen[x.Chem] = true;
                }
            for (int b0 = 0; b0 < 16; b0++)
                c.Noci[b0] = noci[b0] != null ? noci[b0].ToArray() : null;
            if (sim.Diploid != null)
            {
                var toxIds = new List<int>();
                var tasteIds = new List<int>(); var tasteKind = new List<int>();
                foreach (var kv in OpenGenes.ChemTable(sim.Diploid))
                {
                    var def = kv.Value; if (def.Id < 0 || def.Id >= 512) continue;
                    // Toxins are stored flat as (id, organ, harm) triples. Only chemicals with id
                    // 64 or more, a toxic organ from 0 to 63 and positive harm are included.
                    if (def.Id >= 64 && !seen[def.Id] && def.ToxOrgan >= 0 && def.ToxOrgan < 64
                        && def.Harm > 0) { toxIds.Add(def.Id); toxIds.Add(def.ToxOrgan); toxIds.Add(def.Harm); }
                    // Tastes leave out ids below 16 and the taste output slots 384 to 387, so a
                    // taste signal never counts as a taste input.
                    if (def.Taste != 0 && def.Id >= 16 && (def.Id < 384 || def.Id > 387))
                        { tasteIds.Add(def.Id); tasteKind.Add(def.Taste); }
                }
                c.Toxins = toxIds.ToArray();
                c.Tastes = tasteIds.ToArray(); c.TasteOf = tasteKind.ToArray();
                c.TastePrev = new float[c.Tastes.Length];
                // Seeding the previous levels from the current chemicals means the first Tongue
                // pass sees no rise.
                for (int i = 0; i < c.Tastes.Length; i++) c.TastePrev[i] = sim.Chem[c.Tastes[i]];
            }
            // The cache is stored before the nature caches are rebuilt, so any call back into
            // Cache during Nature.Of returns this instance instead of building another.
            sim.BodyB22 = c;
            if (BodyNature.Of(sim) != null)
            {
                sim.NatureCache = null;
                sim.TasteCache = null;
                Nature.Of(sim);
            }
            return c;
        }

        // A bite wounds with strength * BITE_INJURY; venom adds a separate toxin dose.
        public static void Bitten(Sim sim, double strength, double venom, string by)
        {
            // A zero, negative or NaN strength posts nothing, and venom counts only after a bite.
            // Strength 0.5 with venom 1 posts a 7 injury and a 40 dose of chem 294.
            if (sim == null || !(strength > 0.0)) return;
            string why = by != null ? "a bite of the " + by : "a bite";
            Hurt.Post(sim, 1, -1, strength * BITE_INJURY, 0, why);
            if (venom > 0.0)
                Hurt.Post(sim, 11, -1, venom * VENOM_DOSE, 294, why);
        }

        public static void Stung(Sim sim, int chem, double dose, string by)
        {
            Hurt.Post(sim, 11, -1, dose, chem, by);
        }

        public static void Swallowed(Sim sim, int chem, double dose, string by)
        {
            // A swallowed chemical posts kind 17, while a negative chem id posts kind 10.
            Hurt.Post(sim, chem >= 0 ? 17 : 10, -2, dose, chem, by);
        }

        // The body's own content, read only once it is dead.
        public static double Matter(Sim sim)
        {
            // Returns 0 for a living sim or one with no body. Otherwise it sums several chemical
            // slots, half of slot 392, and VENOM_DOSE times body size.
            if (sim == null || sim.Alive || sim.Body == null) return 0.0;
            float[] c = sim.Chem;
            return (double)c[46] + (double)c[207] + c[48] + c[47] + c[24]
                 + c[392] * 0.5 + VENOM_DOSE * sim.Body.Size;
        }

        public static double WoundOpen(Sim sim)
        {
            HurtLife h = Hurt.Of(sim);
            return h == null ? 0.0 : Math.Min(255.0, h.OpenArea);
        }

        public static double AlarmScent(Sim sim)
        {
            BodyCache c = sim != null ? sim.BodyB22 : null;
            return c == null ? 0.0 : c.Alarm;
        }

        public static double Glow(Sim sim)
        {
            BodyCache c = sim != null ? sim.BodyB22 : null;
            return c == null ? 0.0 : c.Glow;
        }

        public static double Mobility(Sim sim)
        {
            HurtLife h = Hurt.Of(sim);
            // With no hurt state, mobility is full, at 1.0.
            return h == null ? 1.0 : h.Mobility;
        }

        public static readonly string[] ACT_NAMES = BodyCare.ACT_NAMES;
        /// <summary>
        /// The body defines no stimuli.
        /// </summary>
        public static readonly string[] STIM_NAMES = { };

        /// <summary>
        /// "h:relief" appears in both WRITE and READ, so it can be written and read.
        /// </summary>
        static readonly string[] WRITE =
        {
            "b:rebuild", "b:regen", "b:clot", "b:knit", "b:cleanse", "b:bloodMake", "b:purge",
            "b:acid", "b:filter", "b:shiver", "b:glow", "b:alarmScent", "h:relief", "h:block", "h:sensitise"
        };

        static readonly string[] READ =
        {
            "b:bleed", "b:wound", "b:infect", "b:fracture", "b:burn", "b:coldStress", "b:heatStress",
            "b:drown", "b:bloodLoss", "b:wear", "b:errorLoad", "b:moving", "b:asleep", "b:carrying",
            "b:tended", "h:cut", "h:crush", "h:heat", "h:cold", "h:chem", "h:pain", "h:reflex", "h:relief"
        };
    }
}
