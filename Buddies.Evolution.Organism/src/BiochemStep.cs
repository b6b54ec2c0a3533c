/*
 * Advances one organism's chemistry by one tick and maps named loci onto simulation values in both
 * directions. StepBiochem runs in a fixed order: organ upkeep (StepBodyOrgans when a body is
 * present), reactions, emitters, rise detectors, ratchets, compartment diffusion, receptors and
 * chemical decay. Receptors rebuild the reaction, organ and dial modifiers from neutral every
 * tick, so what they write steers the next tick's reactions. EnsureSpace builds a cached, weighted
 * compartment graph on the brain. StepCompartments, scoped emitters, scoped receptors and the peak
 * searches all use it to read or change the per-compartment field in ChemLobe.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The biochem dynamics.
    /// </summary>
    public static class BiochemStep
    {
        /// <summary>
        /// Base reaction throughput. With Rate 255 and every modifier at 1, units = 1 * 0.02 * 1 *
        /// 1 * 255 = 5.1 before the saturation and stock caps.
        /// </summary>
        public const double REACTION_UNITS = 0.02;
        /// <summary>
        /// Emitter output is multiplied by this before it is added, so a digital emitter with Gain
        /// 255 adds 5.1 per tick.
        /// </summary>
        public const double EMIT_SCALE     = 0.02;
        /// <summary>
        /// Upkeep per unit of ClockRate for organs in the non-body path. StepBodyOrgans uses its
        /// own base of 0.025 instead.
        /// </summary>
        public const double ATP_COST       = 0.1;
        /// <summary>
        /// Most life force an organ regains in one fully paid tick.
        /// </summary>
        public const double ORGAN_REPAIR   = 0.2;
        /// <summary>
        /// Base starvation damage, multiplied by the organ's AtpDamage and by the unpaid fraction
        /// of its upkeep.
        /// </summary>
        public const double STARVE_DAMAGE  = 0.02;
        /// <summary>
        /// A "repair" locus written at 255 adds 255/255 * 0.4 = 0.4 life force.
        /// </summary>
        public const double REPAIR_GAIN    = 0.4;
        /// <summary>
        /// Saturation constant for reaction inputs: an input holding 40 halves the rate, because 40
        /// / (40 + 40) = 0.5.
        /// </summary>
        public const double KM             = 40;
        public const double DIFF_SCALE     = 0.02;
        /// <summary>
        /// Fraction by which each rise-detector baseline in ChemPrev moves toward the current level
        /// each tick.
        /// </summary>
        public const double DIFF_ADAPT     = 0.02;
        public const double RATCHET_SCALE  = 0.05;
        /// <summary>
        /// A daylight reading older than this many Bio clock ticks reads as 0.
        /// </summary>
        public const int    LIGHT_TTL      = 240;
        /// <summary>
        /// Stride of ChemLobe: the value for compartment c and slot s sits at c * 6 + s.
        /// </summary>
        public const int    DIFF_SLOTS     = 6;
        /// <summary>
        /// Diffusion coefficient at DiffRate 255. Lower rates scale it linearly.
        /// </summary>
        public const double DIFF_K_MAX     = 0.012;
        /// <summary>
        /// Edge weight that joins each developing lobe to its source and destination lobes in the
        /// compartment graph.
        /// </summary>
        public const double SPACE_SPAWN_W  = 4;
        /// <summary>
        /// DIAL_MIN and DIAL_MAX bound the four neuromodulator dials. RXN_MIN and RXN_MAX bound the
        /// reaction and organ modifiers.
        /// </summary>
        public const double DIAL_MIN       = 0.15;
        public const double DIAL_MAX       = 2.6;
        public const double RXN_MIN        = 0.15;
        public const double RXN_MAX        = 2.6;
        /// <summary>
        /// PLAS_SET_RATE sets how fast the plasticity set point follows its target. PLAS_HOMEO sets
        /// how much of that set point is blended into the output.
        /// </summary>
        public const double PLAS_SET_RATE  = 0.002;
        public const double PLAS_HOMEO     = 0.1;

        /// <summary>
        /// Number of compartments, which sizes every per-compartment array and the expected
        /// ChemLobe length. It is N_COMPART unless the brain is in Mind mode, where it is 28.
        /// </summary>
        public static int NCOf(Sim sim) => sim == null || sim.Brain == null || !sim.Brain.Mind ? Norvanor.N_COMPART : 28;

        static double C255(double v) => Js.Clamp255(v);

        /// <summary>
        /// A gene product acts only if three gates pass. Its stage bitmask must include the current
        /// life stage (255 means every stage), its sex must match when set, and its cis chemical
        /// must sit on the right side of CisLevel. Example: Stg 6 with LifeStageIdx 0 has bit 0
        /// clear, so this returns false. With CisOp 0 the chemical must be at least CisLevel,
        /// otherwise at most CisLevel.
        /// </summary>
        public static bool Expressed(Sim sim, BiochemPlan plan, BioReg e)
        {
            if (e.Stg != 255 && ((e.Stg >> sim.LifeStageIdx) & 1) == 0) return false;
            if (e.Sex != null && e.Sex != plan.Sex) return false;
            if (e.HasCis)
            {
                double a = sim.Chem[e.CisTf];
                if (e.CisOp == 0 ? a < e.CisLevel : a > e.CisLevel) return false;
            }
            return true;
        }

        /// <summary>
        /// Maps each lobe to a compartment index, gathers tract weights into undirected edges and
        /// normalizes them by the largest weighted degree. The result is cached on the brain.
        /// </summary>
        public static SpaceCache EnsureSpace(Sim sim)
        {
            Brain b = sim.Brain;
            BiochemPlan plan = sim.Plan;
            if (b == null || plan == null || plan.Tracts == null) return null;
            SpaceCache sp = b.Space;
            // The cache is reused as long as the lobe count matches the count it was built for.
            if (sp != null && sp.N == b.Lobes.Count) return sp;
            int nl = b.Lobes.Count;
            int i;
            short[] comp = new short[nl];
            short[] lobeOf = new short[NCOf(sim)];
            bool mind = b.Mind;
            // Lobes without a known compartment get spare indices in turn, starting at the spawn
            // index.
            int spawn = mind ? 24 : Norvanor.COMPART_SPAWN;
            var byId = new Dictionary<string, int>();
            for (i = 0; i < NCOf(sim); i++) lobeOf[i] = -1;
            int extra = 0;
            for (i = 0; i < nl; i++)
            {
                Lobe L = b.Lobes[i];
                int ci = mind ? MindGenome.KindIndex(L.Id) : Norvanor.CompartOf(L.Id);
                // Example: spawn 24 with 28 compartments gives the first four unknown lobes 24 to
                // 27. The fifth gets -1 and is left out of the graph.
                if (ci < 0) ci = spawn + extra < NCOf(sim) ? spawn + extra++ : -1;
                comp[i] = (short)ci;
                if (ci >= 0)
                {
                    // The first lobe mapped to a compartment becomes its representative in LobeOf.
                    // For a repeated lobe Id, the first mapping is kept.
                    if (lobeOf[ci] < 0) lobeOf[ci] = (short)i;
                    if (!byId.ContainsKey(L.Id)) byId[L.Id] = ci;
                }
            }
            var W = new Dictionary<string, double>();
            // Adds weight to the undirected edge keyed "low:high", so links in both directions
            // merge. Unknown ids, self links and weights of zero or less are dropped.
            void Link(string sa, string sb, double w)
            {
                int ca, cb;
                if (sa == null || sb == null || !byId.TryGetValue(sa, out ca) || !byId.TryGetValue(sb, out cb)) return;
                if (ca < 0 || cb < 0 || ca == cb || w <= 0) return;
                string key = ca < cb ? JsNum.IntStr(ca) + ":" + JsNum.IntStr(cb) : JsNum.IntStr(cb) + ":" + JsNum.IntStr(ca);
                double prev;
                W.TryGetValue(key, out prev);
                W[key] = prev + w;
            }
            for (i = 0; i < plan.Tracts.Count; i++) Link(plan.Tracts[i].Src, plan.Tracts[i].Dst, plan.Tracts[i].W);
            var dev = sim.DevLobes;
            if (dev != null)
            {
                for (i = 0; i < dev.Count; i++)
                {
                    // Each developing lobe is tied to both its endpoints, so fields can spread
                    // through it.
                    Link(dev[i].Id, dev[i].Src, SPACE_SPAWN_W);
                    Link(dev[i].Id, dev[i].Dst, SPACE_SPAWN_W);
                }
            }
            var keys = new List<string>(W.Keys);
            // An ordinal sort fixes the edge order no matter how the dictionary enumerates, which
            // keeps floating-point sums repeatable.
            keys.Sort(string.CompareOrdinal);
            int ne = keys.Count;
            short[] ea = new short[ne];
            short[] eb = new short[ne];
            float[] ek = new float[ne];
            // Weighted degree of each compartment: the sum of the weights of its edges.
            double[] deg = new double[NCOf(sim)];
            for (i = 0; i < ne; i++)
            {
                int colon = keys[i].IndexOf(':');
                int x = int.Parse(keys[i].Substring(0, colon), CultureInfo.InvariantCulture);
                int y = int.Parse(keys[i].Substring(colon + 1), CultureInfo.InvariantCulture);
                ea[i] = (short)x; eb[i] = (short)y;
                ek[i] = (float)W[keys[i]];
                deg[x] += ek[i]; deg[y] += ek[i];
            }
            double wmax = 0;
            for (i = 0; i < NCOf(sim); i++) if (deg[i] > wmax) wmax = deg[i];
            // Each edge is divided by the largest weighted degree, so no compartment's edges sum
            // to more than 1. Example: A–B weight 3 and B–C weight 1 give B degree 4, so Ek
            // becomes 0.75 and 0.25.
            if (wmax > 0) for (i = 0; i < ne; i++) ek[i] = (float)(ek[i] / wmax);
            sp = new SpaceCache { N = nl, Comp = comp, LobeOf = lobeOf, NE = ne, Ea = ea, Eb = eb, Ek = ek, Wmax = wmax };
            b.Space = sp;
            return sp;
        }

        /// <summary>
        /// SPACE_D is a scratch buffer shared by every StepCompartments call. LOBE_ACT holds one
        /// slot per compartment plus a final slot for the whole-brain average, which ReadLocus
        /// reads for "activity".
        /// </summary>
        readonly static double[] SPACE_D = new double[28];
        public readonly static float[] LOBE_ACT = new float[29];
        public static void RefreshLobeActivity(Sim sim)
        {
            int i;
            // Clears up to and including index NCOf, so the whole-brain slot is cleared too.
            for (i = 0; i <= NCOf(sim); i++) LOBE_ACT[i] = 0;
            Brain b = sim.Brain;
            if (b == null) return;
            SpaceCache sp = EnsureSpace(sim);
            if (sp == null) return;
            float[] N = sim.Neurons;
            byte[] NA = sim.NAlive;
            double whole = 0; int wn = 0;
            for (i = 0; i < b.Lobes.Count; i++)
            {
                int ci = sp.Comp[i];
                if (ci < 0) continue;
                Lobe L = b.Lobes[i];
                double sum = 0; int nc = 0;
                int j;
                for (j = 0; j < L.Size; j++)
                {
                    int x = L.Offset + j;
                    // Neurons marked dead in NAlive are skipped. When there is no mask, every
                    // neuron counts.
                    if (NA == null || NA[x] != 0) { sum += N[x]; nc++; }
                }
                // Neurons grown later are counted through their own index list, apart from the
                // lobe's contiguous block.
                for (j = 0; j < L.Grown.Count; j++)
                {
                    int x = L.Grown[j];
                    if (NA == null || NA[x] != 0) { sum += N[x]; nc++; }
                }
                // A compartment with no live neurons stays at 0. When several lobes share a
                // compartment, the last one processed wins.
                if (nc != 0) LOBE_ACT[ci] = (float)(sum / nc);
                whole += sum; wn += nc;
            }
            // The whole-brain value is weighted by neuron count, not averaged over lobes.
            if (wn != 0) LOBE_ACT[NCOf(sim)] = (float)(whole / wn);
        }

        /// <summary>
        /// Returns 0 for a chemical that has no diffusion slot, for a missing field or for a
        /// negative compartment.
        /// </summary>
        public static double CompartOfChem(Sim sim, BiochemPlan plan, int comp, int chem)
        {
            int slot = plan.DiffSlot[chem];
            if (slot < 0 || sim.ChemLobe == null || comp < 0) return 0;
            return sim.ChemLobe[comp * DIFF_SLOTS + slot];
        }
        /// <summary>
        /// Runs the same highest-compartment search as GradPeak but returns only the value, with no
        /// allocation. Only compartments that have a lobe are considered.
        /// </summary>
        static bool GradPeakV(Sim sim, BiochemPlan plan, int chem, out double peakV)
        {
            peakV = 0;
            int slot = plan.DiffSlot[chem];
            if (slot < 0 || sim.ChemLobe == null) return false;
            SpaceCache sp = EnsureSpace(sim);
            if (sp == null) return false;
            int bc = -1; double bv = -1;
            for (int c = 0; c < NCOf(sim); c++)
            {
                if (sp.LobeOf[c] < 0) continue;
                double v = sim.ChemLobe[c * DIFF_SLOTS + slot];
                // The strict > keeps the lowest index on ties. Because bv starts at -1, a field of
                // all zeros still picks the first lobed compartment.
                if (v > bv) { bv = v; bc = c; }
            }
            if (bc < 0) return false;
            _ = sim.Brain.Lobes[sp.LobeOf[bc]].Id;
            peakV = bv;
            return true;
        }
        /// <summary>
        /// Compartment index, field value and lobe Id of the strongest compartment for one
        /// chemical.
        /// </summary>
        public sealed class Peak { public int Comp; public double V; public string Id; }
        public static Peak GradPeak(Sim sim, BiochemPlan plan, int chem)
        {
            int slot = plan.DiffSlot[chem];
            if (slot < 0 || sim.ChemLobe == null) return null;
            SpaceCache sp = EnsureSpace(sim);
            if (sp == null) return null;
            int bc = -1; double bv = -1;
            for (int c = 0; c < NCOf(sim); c++)
            {
                if (sp.LobeOf[c] < 0) continue;
                double v = sim.ChemLobe[c * DIFF_SLOTS + slot];
                if (v > bv) { bv = v; bc = c; }
            }
            if (bc < 0) return null;
            return new Peak { Comp = bc, V = bv, Id = sim.Brain.Lobes[sp.LobeOf[bc]].Id };
        }
        /// <summary>
        /// Explicit diffusion along the graph's edges. Every flow is computed from the values at
        /// the start of the step and applied afterward, so edge order does not change the result.
        /// Example: Ek 0.5 and DiffRate 255 give k = 0.012. With A = 100 and B = 0 the flow is 0.6,
        /// leaving A at 99.4 and B at 0.6.
        /// </summary>
        public static void StepCompartments(Sim sim, BiochemPlan plan)
        {
            int nd = plan.DiffChem.Count; if (nd == 0) return;
            float[] c = sim.ChemLobe;
            // Skips the step when the field is missing or its length does not match the current
            // compartment count.
            if (c == null || c.Length != NCOf(sim) * DIFF_SLOTS) return;
            SpaceCache sp = EnsureSpace(sim);
            if (sp == null || sp.NE == 0) return;
            // The position in DiffChem is used directly as the slot index into ChemLobe.
            for (int s = 0; s < nd; s++)
            {
                double k = plan.DiffRate[s] / 255.0 * DIFF_K_MAX;
                if (k <= 0) continue;
                int ccnt, e;
                for (ccnt = 0; ccnt < NCOf(sim); ccnt++) SPACE_D[ccnt] = 0;
                for (e = 0; e < sp.NE; e++)
                {
                    int ca = sp.Ea[e], cb = sp.Eb[e];
                    double flow = sp.Ek[e] * k * ((double)c[ca * DIFF_SLOTS + s] - (double)c[cb * DIFF_SLOTS + s]);
                    SPACE_D[ca] -= flow; SPACE_D[cb] += flow;
                }
                for (ccnt = 0; ccnt < NCOf(sim); ccnt++)
                    if (SPACE_D[ccnt] != 0)
                        c[ccnt * DIFF_SLOTS + s] = (float)C255(c[ccnt * DIFF_SLOTS + s] + SPACE_D[ccnt]);
            }
        }

        /// <summary>
        /// Turns a locus name into a signal, mostly on a 0–255 scale. A comp of -1 means
        /// organism-wide. A compartment index makes "activity" and "tf:" names read that
        /// compartment's values.
        /// </summary>
        public static double ReadLocus(Sim sim, string name, int organIdx, int comp)
        {
            var cc = sim.Chem;
            switch (name)
            {
                case "clock": return 255;
                case "glucose": return C255(cc[Norvanor.GLUCOSE]);
                case "glucoseDeficit": return 255 - C255(cc[Norvanor.GLUCOSE]);
                case "oxygen": return C255(cc[Norvanor.OXYGEN]);
                case "atp": return C255(cc[Norvanor.ATP]);
                case "atpDeficit": return 255 - C255(cc[Norvanor.ATP]);
                case "ageing": return C255(cc[Norvanor.AGEING]);
                case "toxin": return C255(cc[Norvanor.TOXIN]);
                case "co2": return C255(cc[Norvanor.CO2]);
                // Stage index divided by (stage count - 2), times 255. Example: index 2 with 6
                // stages gives 127.5 before rounding.
                case "lifeStage": return JsNum.MathRound((double)sim.LifeStageIdx / (Norvanor.LIFE_STAGES.Length - 2) * 255);
                case "organHealth":
                    { double o; return sim.OrganLF.TryGetValue(organIdx, out o) ? o : 255; }
                case "energyUsed": return C255(sim.EnergyUsed);
                case "hunger": return C255(cc[Chem.HUNGER]);
                case "fatigue": return C255(cc[Chem.FATIGUE]);
                case "pain": return C255(cc[Chem.PAIN]);
                case "fear": return C255(cc[Chem.FEAR]);
                case "loneliness": return C255(cc[Chem.LONELINESS]);
                case "boredom": return C255(cc[Chem.BOREDOM]);
                case "curiosity": return C255(cc[Chem.CURIOSITY]);
                case "reward": return C255(cc[Norvanor.REWARD]);
                case "punish": return C255(cc[Norvanor.PUNISH]);
                case "novelty": return C255(cc[Norvanor.NOVELTY]);
                case "arousal":
                    return C255(System.Math.Max(System.Math.Max((double)cc[Chem.PAIN], cc[Chem.FEAR]), System.Math.Max((double)cc[Norvanor.PUNISH], cc[Norvanor.REWARD])));
                case "driveLoad":
                    return C255(((double)cc[Chem.HUNGER] + cc[Chem.FATIGUE] + cc[Chem.BOREDOM] + cc[Chem.LONELINESS] + cc[Chem.PAIN] + cc[Chem.FEAR]) / 6.0);
                case "contentment":
                    return C255(255 - ((double)cc[Chem.HUNGER] + cc[Chem.FATIGUE] + cc[Chem.BOREDOM] + cc[Chem.LONELINESS] + cc[Chem.PAIN] + cc[Chem.FEAR]) / 6.0);
                case "social": return C255(sim.SocialContact);
                case "learnable": return C255(sim.BestOpp * 255);
                case "develop": return C255(cc[Norvanor.DEVELOP]);
                case "lifeFrac":
                    // Age as a fraction of lifespan, times 255. A lifespan of 0 is treated as 1.
                    return C255(255 * Body.Age(sim) / System.Math.Max(1, sim.Lifespan == 0 ? 1 : sim.Lifespan));
                case "mastery": return C255(cc[Norvanor.MASTERY]);
                case "growthDemand": return C255(sim.NeuroStress * 1024);
                // Counts neurons added beyond the base count. 96 added neurons reach 255.
                case "brainLoad": return C255(sim.Brain != null ? 255.0 * (sim.Brain.NeuronCount - sim.Brain.BaseNeuronCount) / 96.0 : 0);
                // Switches to 255 once age reaches 30% of lifespan. With a lifespan of 0 it stays
                // 0.
                case "structOpen": return sim.Lifespan != 0 && Body.Age(sim) / sim.Lifespan >= 0.3 ? 255 : 0;
                case "daylight":
                    if (!sim.Light.HasValue || !sim.LightT.HasValue) return 0;
                    // Reads 0 when no light has been recorded or the recording is older than
                    // LIGHT_TTL.
                    if (sim.Clocks.Bio - sim.LightT.Value > LIGHT_TTL) return 0; return C255(sim.Light.Value);
                // Reads LOBE_ACT, which StepBiochem refreshes only when the plan's WantAct is
                // nonzero.
                case "activity": return C255(LOBE_ACT[comp >= 0 ? comp : NCOf(sim)]);
                case "homeScent": return C255(sim.HomeScent);
                case "homeFar": return sim.HomeSet ? C255(255 - sim.HomeScent) : 0;
                case "homeSet": return sim.HomeSet ? 255 : 0;
                case "handNear": return C255(sim.HandNear);
                case "comfortNear": return C255(sim.ComfortNear);
                case "canvasNear": return C255(sim.CanvasNear);
                case "cairnNear": return C255(sim.CairnNear);
                case "nestNear": return C255(sim.NestNear);
                case "handFast": return C255(sim.HandFast);
                case "handLoom": return C255(sim.HandLoom);
                case "glycogen": return C255(cc[Norvanor.GLYCOGEN]);
                case "glycogenDeficit": return 255 - C255(cc[Norvanor.GLYCOGEN]);
                case "cortisol": return C255(cc[Norvanor.CORTISOL]);
                case "driveWorst":
                    {
                        double v = cc[Chem.HUNGER];
                        if (cc[Chem.FATIGUE] > v) v = cc[Chem.FATIGUE];
                        if (cc[Chem.BOREDOM] > v) v = cc[Chem.BOREDOM];
                        if (cc[Chem.LONELINESS] > v) v = cc[Chem.LONELINESS];
                        if (cc[Chem.PAIN] > v) v = cc[Chem.PAIN];
                        if (cc[Chem.FEAR] > v) v = cc[Chem.FEAR];
                        return C255(v);
                    }
                case "infection":
                    // With a body this reads the immune signal, unclamped. Without one it sums
                    // chemicals 80 to 87.
                    if (sim.Body != null) { var im = Immune.Of(sim); return im != null ? im.Signal : 0; }
                    { double f = 0; for (int i = 0; i < 8; i++) f += cc[80 + i]; return C255(f); }
                case "youngNeed": return C255(sim.YoungNeed);
                case "partnerNear": return C255(sim.PartnerSig);
                case "lymph": return C255(cc[25]);
                case "water": return C255(cc[Norvanor.WATER]);
                case "waterDeficit": return 255 - C255(cc[Norvanor.WATER]);
                case "fat": return C255((double)cc[Norvanor.STORED_FAT] + cc[Norvanor.STORED_BODYFAT]);
                case "amino": return C255(cc[Norvanor.AMINO]);
                case "aminoDeficit": return 255 - C255(cc[Norvanor.AMINO]);
                case "muscle": return C255(cc[Norvanor.STORED_MUSCLE]);
                case "ammonia": return C255(cc[Norvanor.AMMONIA]);
                case "gutFull": return C255((double)cc[Norvanor.GUT_SUGAR] + cc[Norvanor.GUT_STARCH] + cc[Norvanor.GUT_PROTEIN] + cc[Norvanor.GUT_FAT]);
                case "gutEmpty": return 255 - C255((double)cc[Norvanor.GUT_SUGAR] + cc[Norvanor.GUT_STARCH] + cc[Norvanor.GUT_PROTEIN] + cc[Norvanor.GUT_FAT]);
                case "fatDeficit": return 255 - C255((double)cc[Norvanor.STORED_FAT] + cc[Norvanor.STORED_BODYFAT]);
                case "size":
                    return sim.Body != null ? C255(255 * sim.Body.Size) : C255(255 * Norvanor.STAGE_SCALE[sim.LifeStageIdx >= 0 && sim.LifeStageIdx < Norvanor.STAGE_SCALE.Length ? sim.LifeStageIdx : 0]);
                case "fever": return C255(sim.BodyTemp - Immune.SetPoint(sim));
                case "sickness": { var im = Immune.Of(sim); return im != null ? im.Signal : 0; }
                default:
                    // For "tf:N", N modulo 464 is mapped through TfId. If the result has a
                    // diffusion slot and a compartment is given, the compartment value is read
                    // instead of the global one. Example: "tf:470" becomes TfId(6). A prefix with
                    // no number reads TfId(0).
                    if (name.Length >= 3 && name[0] == 't' && name[1] == 'f' && name[2] == ':')
                    {
                        double t = Js.ParseIntLeadingAt(name, 3);
                        if (!Js.IsFinite(t) || t < 0) t = 0;
                        int tf = Norvanor.TfId((int)(t % 464));
                        if (comp >= 0 && sim.ChemLobe != null && sim.Plan != null && sim.Plan.DiffSlot != null)
                        {
                            int slot = sim.Plan.DiffSlot[tf];
                            if (slot >= 0) return C255(sim.ChemLobe[comp * DIFF_SLOTS + slot]);
                        }
                        return C255(cc[tf]);
                    }
                    // "ag:N" reads chemical 80 + N mod 8 and "ab:N" reads chemical 88 + N mod 8.
                    // Example: "ag:10" reads chemical 82.
                    if (name.Length >= 3 && name[1] == 'g' && name[2] == ':' && name[0] == 'a')
                    {
                        double gl = Js.ParseIntLeadingAt(name, 3);
                        if (!Js.IsFinite(gl) || gl < 0) gl = 0;
                        return C255(cc[80 + (int)(gl % 8)]);
                    }
                    if (name.Length >= 3 && name[1] == 'b' && name[2] == ':' && name[0] == 'a')
                    {
                        double gl = Js.ParseIntLeadingAt(name, 3);
                        if (!Js.IsFinite(gl) || gl < 0) gl = 0;
                        return C255(cc[88 + (int)(gl % 8)]);
                    }
                    // Names not handled here go to B22Hooks. If no hook claims them, they read 0.
                    if (B22Hooks.ReadLocus(sim, name, organIdx, comp, out var v22)) return v22;
                    return 0;
            }
        }
        /// <summary>
        /// A non-finite value resets to the neutral 1. Anything else is clamped to its range.
        /// </summary>
        public static double ClampRxn(double v) => !Js.IsFinite(v) ? 1 : v < RXN_MIN ? RXN_MIN : v > RXN_MAX ? RXN_MAX : v;
        public static double ClampDial(double v) => !Js.IsFinite(v) ? 1 : v < DIAL_MIN ? DIAL_MIN : v > DIAL_MAX ? DIAL_MAX : v;
        /// <summary>
        /// The dial target is 1 + acc/128. The output blends 90% target with 10% of the set point,
        /// and the set point then moves 0.2% toward the target. Example: acc 128 gives target 2.
        /// With PlasSet 1 the output is 1.9 and PlasSet becomes 1.002.
        /// </summary>
        static double NeuromodDial(Sim sim, double acc)
        {
            double target = ClampDial(1 + acc / 128.0);
            double eff = target * (1 - PLAS_HOMEO) + sim.PlasSet * PLAS_HOMEO;
            sim.PlasSet += (target - sim.PlasSet) * PLAS_SET_RATE;
            return ClampDial(eff);
        }

        /// <summary>
        /// Applies a receptor output. 128 is neutral throughout: reactionRate maps 128 to 1, and
        /// the dial loci add value − 128 to ModAcc, so several receptors on one dial sum.
        /// </summary>
        public static void WriteLocus(Sim sim, string name, double value, int organIdx)
        {
            switch (name)
            {
                case "reactionRate": sim.RateMod = System.Math.Max(0, value / 128.0); break;
                case "plasticity": if (sim.ModAcc != null) sim.ModAcc[0] += value - 128; break;
                case "salience": if (sim.ModAcc != null) sim.ModAcc[1] += value - 128; break;
                case "restlessness": if (sim.ModAcc != null) sim.ModAcc[2] += value - 128; break;
                case "confidence": if (sim.ModAcc != null) sim.ModAcc[3] += value - 128; break;
                case "repair":
                    {
                        double lf;
                        if (!sim.OrganLF.TryGetValue(organIdx, out lf)) break;
                        // Repair applies only to organs already tracked. It is capped by the
                        // body's anatomy value for a valid organ with a body, otherwise by 255.
                        sim.OrganLF[organIdx] = System.Math.Min(sim.Body != null && organIdx >= 0 && organIdx < Norvanor.ORGAN_N ? sim.Body.LT[organIdx] : (double)255, lf + (value / 255.0 * REPAIR_GAIN));
                        break;
                    }
                case "harm":
                    {
                        if (sim.Body == null) break;
                        // A value of 255 inflicts damage 2.
                        Body.Damage(sim, organIdx, 6, value / 255.0 * 2);
                        break;
                    }
                case "grow":
                    {
                        if (sim.Body == null) break;
                        Body.Grow(sim, value);
                        break;
                    }
                case "setPoint":
                    if (sim.Body == null) break;
                    sim.Body.Immune.SetAcc += value;
                    break;
                case "death":
                    // The !(value > 0) test also rejects NaN. Death is only flagged here and
                    // carried out elsewhere.
                    if (!(value > 0) || !sim.Alive) break;
                    sim.DeathFlag = "toxic shock";
                    break;
                // The life stage is read-only as a locus, so writes are ignored.
                case "lifeStage": break;
                default:
                    {
                        // "rate:N" multiplies RxnMod[N mod length] by value/128, so writes
                        // compound. Example: two writes of 255 give about 3.98, which ClampRxn
                        // later cuts to 2.6. Index 0 is never written.
                        if (name.Length >= 5 && name[0] == 'r' && name[1] == 'a' && name[2] == 't' && name[3] == 'e' && name[4] == ':')
                        {
                            double ri = Js.ParseIntLeadingAt(name, 5);
                            if (Js.IsFinite(ri) && ri >= 0 && sim.RxnMod != null)
                            {
                                int idx = (int)(ri % sim.RxnMod.Length);
                                if (idx >= 1) sim.RxnMod[idx] = (float)(sim.RxnMod[idx] * (value / 128.0));
                            }
                        }
                        else if (name.Length >= 6 && name[0] == 'c' && name[1] == 'l' && name[2] == 'o' && name[3] == 'c' && name[4] == 'k' && name[5] == ':')
                        {
                            // "clock:N" scales OrgMod the same way, except that index 0 may be
                            // written.
                            double ri = Js.ParseIntLeadingAt(name, 6);
                            if (Js.IsFinite(ri) && ri >= 0 && sim.OrgMod != null)
                            { int idx = (int)(ri % sim.OrgMod.Length); sim.OrgMod[idx] = (float)(sim.OrgMod[idx] * (value / 128.0)); }
                        }
                        else B22Hooks.WriteLocus(sim, name, value, organIdx);
                        break;
                    }
            }
        }
        /// <summary>
        /// An organ id with no definition is on only in plans without a body. A defined organ
        /// follows OrganActive as set by this tick's upkeep.
        /// </summary>
        internal static bool OrganOn(Sim sim, BiochemPlan plan, int org)
        {
            if (!plan.OrganDefs.ContainsKey(org)) return !plan.Body;
            return sim.OrganActive.TryGetValue(org, out var a) && a;
        }
        /// <summary>
        /// The order of stages matters. Upkeep sets OrganActive before reactions check it, and
        /// reactions run with the modifiers written on the previous tick. Those modifiers are then
        /// reset and rebuilt by this tick's receptors for use next tick.
        /// </summary>
        public static void StepBiochem(Sim sim, BiochemPlan plan)
        {
            var C = sim.Chem;
            sim.EnergyUsed = 0;
            int i, j;
            var mod = sim.RxnMod; var om = sim.OrgMod;
            // Activity is refreshed first, so emitters reading "activity" see this tick's neurons.
            if (plan.WantAct != 0) RefreshLobeActivity(sim);
            var ORGAN_LF = sim.OrganLF;
            var ORGAN_ACTIVE = sim.OrganActive;
            double heart = 1;
            // Outside legacy mode, an organ that cannot fully pay stays active and takes damage in
            // proportion to the shortfall. In legacy mode it shuts off and takes the full damage.
            bool strict = !sim.Rep.IsLegacy;
            BodyLife B = plan.Body ? sim.Body : null;
            bool probe = EnergyProbe.On(sim);
            if (B != null)
            {
                StepBodyOrgans(sim, plan, B, probe);
                heart = Body.HeartFactor(B);
            }
            else
            {
                for (i = 0; i < plan.OrganIds.Length; i++)
                {
                    int id = plan.OrganIds[i]; var def = plan.OrganDefs[id];
                    if (def.Cond != 0 && !Expressed(sim, plan, def)) { ORGAN_ACTIVE[id] = false; continue; }
                    if (ORGAN_LF[id] <= 0) { ORGAN_ACTIVE[id] = false; continue; }
                    // Example: ClockRate 2 with OrgMod 1 costs 0.1 * 2 * 1 = 0.2 ATP.
                    double atpUse = ATP_COST * def.ClockRate * om[id];
                    double before = C[Norvanor.ATP];
                    if (C[Norvanor.ATP] >= atpUse)
                    {
                        C[Norvanor.ATP] = (float)(C[Norvanor.ATP] - atpUse);
                        ORGAN_ACTIVE[id] = true; ORGAN_LF[id] = System.Math.Min(Norvanor.LF_MAX, ORGAN_LF[id] + ORGAN_REPAIR);
                    }
                    else if (strict)
                    {
                        double drained = C[Norvanor.ATP]; if (drained < 0) drained = 0;
                        C[Norvanor.ATP] = 0; ORGAN_ACTIVE[id] = true;
                        // Example: atpUse 0.2 with 0.05 ATP left drains ATP to 0 and deals 0.02 *
                        // AtpDamage * 0.75.
                        ORGAN_LF[id] = System.Math.Max(0, ORGAN_LF[id] - STARVE_DAMAGE * def.AtpDamage * (atpUse > 0 ? 1 - drained / atpUse : 1));
                    }
                    else { ORGAN_ACTIVE[id] = false; ORGAN_LF[id] = System.Math.Max(0, ORGAN_LF[id] - STARVE_DAMAGE * def.AtpDamage); }
                    if (probe) EnergyProbe.Note(Norvanor.ATP, "organ " + ORG.Name(id), C[Norvanor.ATP] - before);
                }
            }
            for (i = 0; i < plan.Reactions.Count; i++)
            {
                var r = plan.Reactions[i];
                // A reaction is skipped entirely if any of its inputs is empty.
                if (Absent(C, r.In)) continue;
                if (!OrganOn(sim, plan, r.Organ)) continue;
                if (r.Cond != 0 && !Expressed(sim, plan, r)) continue;
                // Rate/255 * 0.02 * 255 sets the base, scaled by the global RateMod and the
                // enzyme's modifier.
                double units = (r.Rate / 255.0) * REACTION_UNITS * sim.RateMod * mod[r.Enz] * 255;
                // With a body, the organ's efficiency applies, and so does the heart factor,
                // except for reactions in the heart itself.
                if (B != null && r.Organ != 0) units *= B.Eff[r.Organ] * (r.Organ == Norvanor.ORG_HEART ? 1 : heart);
                // Each input multiplies units by v/(v+KM). Example: two inputs each at 40 leave a
                // quarter of the rate.
                for (j = 0; j < r.In.Length; j++) { double v = C[r.In[j][0]]; units = units * (v / (v + KM)); }
                // Units are capped so no input is consumed below zero: units ≤ stock /
                // stoichiometry.
                for (j = 0; j < r.In.Length; j++) { double cap = (double)C[r.In[j][0]] / r.In[j][1]; if (cap < units) units = cap; }
                if (B != null)
                    for (j = 0; j < r.Out.Length; j++)
                        if (Body.IsStoreChem(r.Out[j][0]))
                        {
                            // Storage outputs are capped by their headroom to 255. When tracing is
                            // on, the limiting enzyme's bit is set in HoldMask.
                            double cap = (255.0 - C[r.Out[j][0]]) / r.Out[j][1];
                            if (cap < units) { units = cap; if (Body.TraceOn) B.HoldMask |= 1UL << (r.Enz & 63); }
                        }
                if (units <= 0) continue;
                if (probe)
                {
                    string lbl = "enz " + JsNum.IntStr(r.Enz) + " (" + ORG.Name(r.Organ) + ")";
                    for (j = 0; j < r.In.Length; j++) EnergyProbe.Note(r.In[j][0], lbl, -r.In[j][1] * units);
                    for (j = 0; j < r.Out.Length; j++) EnergyProbe.Note(r.Out[j][0], lbl, r.Out[j][1] * units);
                }
                for (j = 0; j < r.In.Length; j++) C[r.In[j][0]] = (float)C255(C[r.In[j][0]] - r.In[j][1] * units);
                // Overflow is noted with the unclamped result before the clamp below discards the
                // excess.
                if (B != null) for (j = 0; j < r.Out.Length; j++) Body.NoteOverflow(sim, r.Out[j][0], C[r.Out[j][0]] + r.Out[j][1] * units);
                for (j = 0; j < r.Out.Length; j++) C[r.Out[j][0]] = (float)C255(C[r.Out[j][0]] + r.Out[j][1] * units);
                if (B != null && r.Organ == Norvanor.ORG_GUT && r.In.Length == 1 && r.Out.Length == 1)
                {
                    // Counts gut absorption from single-input, single-output gut reactions. Sugar
                    // and starch add 1 per unit and protein adds 2.
                    int tier = r.In[0][0] == Norvanor.GUT_SUGAR ? 1 : r.In[0][0] == Norvanor.GUT_STARCH ? 2 : r.In[0][0] == Norvanor.GUT_PROTEIN ? 3 : 0;
                    if (tier != 0) B.Absorbed += (tier == 3 ? 2 : 1) * units;
                }
                sim.EnergyUsed += units;
            }
            // ChemPrev holds the slowly adapting baselines used by the rise detectors below.
            var dp = sim.ChemPrev;
            for (i = 0; i < plan.Emitters.Count; i++)
            {
                var e = plan.Emitters[i];
                if (!OrganOn(sim, plan, e.Organ)) continue;
                if (e.Cond != 0 && !Expressed(sim, plan, e)) continue;
                // An emitter with a scope writes into the compartment field through EmitScoped,
                // not the global pool.
                if (e.Sc != -1 && plan.DiffSlot[e.Chem] >= 0) { EmitScoped(sim, plan, e); continue; }
                double x = ReadLocus(sim, e.Locus, e.Organ, -1);
                double emit;
                // Digital emitters add the full Gain when past the threshold. Analog emitters
                // scale the overshoot. Example: threshold 100, reading 180 and Gain 128 give 80 *
                // 0.502 ≈ 40.2, so about 0.80 is added after EMIT_SCALE.
                if (e.Mode == "digital") emit = (e.Invert ? x <= e.Threshold : x >= e.Threshold) ? (double)e.Gain : 0;
                else { double dx = x - e.Threshold; if (e.Invert) dx = -dx; emit = (dx > 0 ? dx : 0) * (e.Gain / 255.0); }
                if (B != null && e.Organ != 0) emit *= B.Eff[e.Organ];
                if (probe && emit > 0) EnergyProbe.Note(e.Chem, "emit " + e.Locus + " (" + ORG.Name(e.Organ) + ")", C255(C[e.Chem] + emit * EMIT_SCALE) - C[e.Chem]);
                if (emit > 0) C[e.Chem] = (float)C255(C[e.Chem] + emit * EMIT_SCALE);
            }
            // Rise detectors respond only to increases above the baseline. Example: a baseline of
            // 50 and a level of 150 with Gain 255 add 100 * 1 * 0.02 = 2, and the baseline then
            // moves to 52, so a sustained level fades its response.
            if (dp != null && plan.Diffs.Count > 0)
            {
                for (i = 0; i < plan.Diffs.Count; i++)
                {
                    var d = plan.Diffs[i];
                    if (!OrganOn(sim, plan, d.Organ)) continue;
                    if (d.Cond != 0 && !Expressed(sim, plan, d)) continue;
                    double rise = (double)C[d.Chem] - (double)dp[d.Chem];
                    if (!(rise > 0)) continue;
                    C[d.OutChem] = (float)C255(C[d.OutChem] + rise * (d.Gain / 255.0) * DIFF_SCALE);
                }
                for (i = 0; i < plan.DiffSrc.Count; i++) { int d = plan.DiffSrc[i]; dp[d] = (float)(dp[d] + ((double)C[d] - (double)dp[d]) * DIFF_ADAPT); }
            }
            for (i = 0; i < plan.Ratchets.Count; i++)
            {
                var r = plan.Ratchets[i];
                if (!OrganOn(sim, plan, r.Organ)) continue;
                if (r.Cond != 0 && !Expressed(sim, plan, r)) continue;
                // The output follows its input in one direction only, by at most Rate * 0.05 per
                // tick. Dir 0 only raises it; any other Dir only lowers it.
                double x = C[r.Chem], cur = C[r.OutChem]; double step = r.Rate * RATCHET_SCALE;
                if (r.Dir == 0) { if (x > cur) C[r.OutChem] = (float)C255(cur + (x - cur < step ? x - cur : step)); }
                else { if (x < cur) C[r.OutChem] = (float)C255(cur - (cur - x < step ? cur - x : step)); }
            }
            // Diffusion runs after every source has written this tick's compartment values.
            StepCompartments(sim, plan);
            // Modifiers and accumulators are reset to neutral so receptor effects are rebuilt each
            // tick instead of compounding across ticks.
            if (sim.ModAcc == null || sim.ModAcc.Length != 4) sim.ModAcc = new double[4]; else System.Array.Clear(sim.ModAcc, 0, 4);
            for (i = 0; i < mod.Length; i++) mod[i] = 1;
            for (i = 0; i < om.Length; i++) om[i] = 1;
            if (B != null) B.Immune.SetAcc = 0;
            for (i = 0; i < plan.Receptors.Count; i++)
            {
                var rc = plan.Receptors[i];
                if (!OrganOn(sim, plan, rc.Organ)) continue;
                if (rc.Cond != 0 && !Expressed(sim, plan, rc)) continue;
                double x = C[rc.Chem];
                // A scoped receptor on a diffusing chemical reads the compartment field instead of
                // the global level.
                if (rc.Sc != -1 && plan.DiffSlot[rc.Chem] >= 0) x = ReceptorField(sim, plan, rc);
                double v;
                // Digital receptors fire on a strict >, unlike emitters, which fire on >=. Analog
                // receptors move from Nominal by the scaled offset and are clamped to 0–255.
                if (rc.Mode == "digital") v = x > rc.Threshold ? (double)rc.Gain : 0;
                else
                {
                    double delta = (x - rc.Threshold) * (rc.Gain / 255.0);
                    v = rc.Reduces ? rc.Nominal - delta : rc.Nominal + delta;
                    if (v < 0) v = 0; if (v > 255) v = 255;
                }
                // With a body, "harm" goes straight to Body.Damage with a source derived from the
                // chemical, so it bypasses WriteLocus.
                if (B != null && rc.Locus == "harm") Body.Damage(sim, rc.Organ, Body.SourceOfChem(rc.Chem), (v / 255.0) * 2.0);
                else WriteLocus(sim, rc.Locus, v, rc.Organ);
            }
            // Developmental offsets are added after receptors, so they stack on top of receptor
            // input.
            if (sim.DevMod != null) for (i = 0; i < 4; i++) sim.ModAcc[i] += sim.DevMod[i];
            for (i = 0; i < mod.Length; i++) mod[i] = (float)ClampRxn(mod[i]);
            // Slot 0 is held at 1 after clamping.
            mod[0] = 1;
            for (i = 0; i < om.Length; i++) om[i] = (float)ClampRxn(om[i]);
            sim.Plasticity = NeuromodDial(sim, sim.ModAcc[0]);
            sim.Salience = ClampDial(1 + sim.ModAcc[1] / 128.0);
            sim.Restless = ClampDial(1 + sim.ModAcc[2] / 128.0);
            sim.Confidence = ClampDial(1 + sim.ModAcc[3] / 128.0);
            // The logged decay loss is computed before decay is applied below.
            if (probe)
            {
                EnergyProbe.Note(Norvanor.GLUCOSE, "decay", (double)C[Norvanor.GLUCOSE] * plan.Decay[Norvanor.GLUCOSE] - C[Norvanor.GLUCOSE]);
                EnergyProbe.Note(Norvanor.ATP, "decay", (double)C[Norvanor.ATP] * plan.Decay[Norvanor.ATP] - C[Norvanor.ATP]);
            }
            // Body accounts fade and organ efficiencies refresh here, so the next tick's reactions
            // and emitters use the updated Eff.
            if (B != null) { Body.FadeAccounts(B); Body.RefreshEff(sim, B); }
            for (i = 0; i < C.Length; i++)
            {
                // Positive levels decay by multiplication and are zeroed below EMPTY_BELOW. Levels
                // of zero or less become 0, and anything above 255 is capped.
                if (C[i] > 0) { C[i] = (float)((double)C[i] * plan.Decay[i]); if (C[i] < Norvanor.EMPTY_BELOW) C[i] = 0; }
                else C[i] = 0;
                if (C[i] > 255) C[i] = 255;
            }
            var cl = sim.ChemLobe;
            if (cl != null && plan.DiffChem.Count > 0)
            {
                int nd = plan.DiffChem.Count, s; int ccnt;
                for (s = 0; s < nd; s++)
                {
                    // Each compartment's field decays at the same rate as its global chemical.
                    double dk = plan.Decay[plan.DiffChem[s]];
                    for (ccnt = 0; ccnt < NCOf(sim); ccnt++)
                    {
                        double v = cl[ccnt * DIFF_SLOTS + s];
                        if (v > 0) { v *= dk; cl[ccnt * DIFF_SLOTS + s] = (float)(v < Norvanor.EMPTY_BELOW ? 0 : v > 255 ? 255 : v); }
                        else cl[ccnt * DIFF_SLOTS + s] = 0;
                    }
                }
            }
        }
        /// <summary>
        /// True when any input of the reaction has a stock of zero or less.
        /// </summary>
        static bool Absent(float[] c, int[][] ins) { for (int i = 0; i < ins.Length; i++) if (c[ins[i][0]] <= 0) return true; return false; }
        /// <summary>
        /// Body-mode upkeep. The body's anatomy value bounds life force, each organ's paid fraction
        /// is recorded in Paid, and repair costs amino acids. Damage goes through Body.Damage
        /// instead of being written directly.
        /// </summary>
        static void StepBodyOrgans(Sim sim, BiochemPlan plan, BodyLife B, bool probe)
        {
            var C = sim.Chem; var ORGAN_LF = sim.OrganLF; var ORGAN_ACTIVE = sim.OrganActive; var om = sim.OrgMod;
            // When this flag holds, paid organs do not repair toward their anatomy.
            bool contract = sim.Diploid != null && sim.Diploid.Form && BodyTrack.Cache(sim).HasRebuild;
            double kl = Body.Kleiber(sim);
            for (int i = 0; i < plan.OrganIds.Length; i++)
            {
                int id = plan.OrganIds[i]; var def = plan.OrganDefs[id];
                bool own = id >= 0 && id < Norvanor.ORGAN_N;
                // An organ that is not expressed is off and marked unpaid.
                if (def.Cond != 0 && !Expressed(sim, plan, def)) { ORGAN_ACTIVE[id] = false; if (own) B.Paid[id] = 0; continue; }
                double trueAnatomy = own ? B.LT[id] : Norvanor.LF_MAX;
                if (trueAnatomy <= 0) { ORGAN_ACTIVE[id] = false; ORGAN_LF[id] = 0; if (own) B.Paid[id] = 0; continue; }
                // A vital organ at zero life force stays off and is not revived by repair.
                bool droppedVital = ORGAN_LF[id] <= 0 && ORG.IsVital(id);
                if (droppedVital) { ORGAN_ACTIVE[id] = false; if (own) B.Paid[id] = 0; continue; }
                // Organ 1 adds 0.0001 per gene, capped at 426 genes under FreeComplexity. Example:
                // 300 genes add 0.03. Organ 0 is scaled by the mind upkeep factor and every other
                // organ by the Kleiber factor.
                double atpUse = 0.025 * def.ClockRate * om[id];
                if (id == 1) atpUse += 0.0001 * (Ablation.FreeComplexity ? System.Math.Min(B.GeneCount, 426) : B.GeneCount);
                if (id != 0) atpUse *= kl;
                else if (sim.Brain != null && sim.Brain.Mind && !Ablation.FreeComplexity) atpUse *= MindGenome.UpkeepFactor(sim.Brain);
                double before = C[Norvanor.ATP];
                if (C[Norvanor.ATP] >= atpUse)
                {
                    C[Norvanor.ATP] = (float)(C[Norvanor.ATP] - atpUse);
                    ORGAN_ACTIVE[id] = true; if (own) B.Paid[id] = 1;
                    if (probe) EnergyProbe.Note(Norvanor.ATP, "organ " + ORG.Name(id), -atpUse);
                    double need = trueAnatomy - ORGAN_LF[id];
                    if (need > 0 && !contract)
                    {
                        // Repair is at most 0.2 per tick and costs 0.02 amino per point. Without
                        // enough amino, a quarter of the repair still applies, free. Example: need
                        // 0.5 applies 0.2 for 0.004 amino.
                        double apply = need < ORGAN_REPAIR ? need : ORGAN_REPAIR;
                        double cost = apply * 0.02;
                        double aminoAvail = C[Norvanor.AMINO];
                        if (aminoAvail >= cost) C[Norvanor.AMINO] = (float)(aminoAvail - cost);
                        else { apply *= 0.25; }
                        ORGAN_LF[id] = ORGAN_LF[id] + apply;
                    }
                    else if (need < 0) ORGAN_LF[id] = trueAnatomy;
                }
                else
                {
                    double drained = C[Norvanor.ATP]; if (drained < 0) drained = 0;
                    // A partial payment stays active, records drained/atpUse as paid, and takes
                    // damage in proportion to the unpaid part.
                    C[Norvanor.ATP] = 0; ORGAN_ACTIVE[id] = true; if (own) B.Paid[id] = (float)(atpUse > 0 ? drained / atpUse : 1);
                    if (probe) EnergyProbe.Note(Norvanor.ATP, "organ " + ORG.Name(id), -drained);
                    Body.Damage(sim, id, 0, STARVE_DAMAGE * def.AtpDamage * (atpUse > 0 ? 1 - drained / atpUse : 1));
                }
            }
        }
        /// <summary>
        /// A scope of -2 covers every compartment; any other scope names one. Compartments without
        /// a lobe are skipped, and the locus is read per compartment, using the same thresholds as
        /// global emitters.
        /// </summary>
        static void EmitScoped(Sim sim, BiochemPlan plan, BioEmitter e)
        {
            int slot = plan.DiffSlot[e.Chem];
            var cl = sim.ChemLobe;
            if (slot < 0 || cl == null) return;
            SpaceCache sp = EnsureSpace(sim);
            if (sp == null) return;
            int lo = e.Sc == -2 ? 0 : e.Sc, hi = e.Sc == -2 ? NCOf(sim) - 1 : e.Sc;
            for (int c = lo; c <= hi; c++)
            {
                if (sp.LobeOf[c] < 0) continue;
                double x = ReadLocus(sim, e.Locus, e.Organ, c);
                double emit;
                if (e.Mode == "digital") emit = (e.Invert ? x <= e.Threshold : x >= e.Threshold) ? (double)e.Gain : 0;
                else { double dx = x - e.Threshold; if (e.Invert) dx = -dx; emit = (dx > 0 ? dx : 0) * (e.Gain / 255.0); }
                if (emit > 0) cl[c * DIFF_SLOTS + slot] = (float)C255(cl[c * DIFF_SLOTS + slot] + emit * EMIT_SCALE);
            }
        }

        /// <summary>
        /// A receptor whose chemical does not diffuse reads the global level. A non-negative scope
        /// reads that compartment. Any other scope reads the strongest compartment, or 0 when none
        /// is found.
        /// </summary>
        static double ReceptorField(Sim sim, BiochemPlan plan, BioReceptor rc)
        {
            int slot = plan.DiffSlot[rc.Chem];
            var cl = sim.ChemLobe;
            if (slot < 0 || cl == null) return sim.Chem[rc.Chem];
            if (rc.Sc >= 0) return cl[rc.Sc * DIFF_SLOTS + slot];
            if (!GradPeakV(sim, plan, rc.Chem, out var v)) return 0;
            return v;
        }

        /// <summary>
        /// Applies a stimulus's chemical effects. When Vary is set, the chemical index shifts by
        /// variant, and results outside 0–511 are skipped. Example: strength 1 and Amount 128 add
        /// about 0.502, clamped to 0–255.
        /// </summary>
        public static void FireStim(Sim sim, int stimId, double strength, int variant = 0)
        {
            var plan = sim.Plan;
            if (plan == null || plan.Stims == null) return;
            if (sim.Body != null && plan.Body) Body.NoteStim(sim, stimId, strength);
            var effs = plan.Stims[stimId]; if (effs == null || effs.Count == 0) return;
            var C = sim.Chem;
            for (int k = 0; k < effs.Count; k++)
            {
                var e = effs[k];
                if (e.Cond != 0 && !Expressed(sim, plan, e)) continue;
                if (plan.Body && !OrganOn(sim, plan, e.Organ)) continue;
                int chem = e.Chem + (e.Vary != 0 ? variant : 0);
                if (chem < 0 || chem >= 512) continue;
                double delta = strength * (e.Amount / 255.0);
                double v = C[chem] + (e.Reduces ? -delta : delta);
                if (sim.Body != null && plan.Body) Body.NoteOverflow(sim, chem, v);
                if (EnergyProbe.On(sim))
                    EnergyProbe.Note(chem, "stim " + (stimId < Norvanor.STIMULI.Length ? Norvanor.STIMULI[stimId] : JsNum.IntStr(stimId)),
                        (v < 0 ? 0 : v > 255 ? 255 : v) - C[chem]);
                C[chem] = (float)(v < 0 ? 0 : v > 255 ? 255 : v);
            }
        }
        /// <summary>
        /// Sums (Verdict − 128)/127 over the expressed effects, so 128 is neutral, then clamps the
        /// total to [-1, 1]. Example: two effects at 255 sum to 2, which clamps to 1. Organ state
        /// is not checked here.
        /// </summary>
        public static double StimVerdict(Sim sim, int stimId)
        {
            var plan = sim.Plan;
            if (plan == null || plan.Stims == null) return 0;
            var effs = plan.Stims[stimId]; if (effs == null || effs.Count == 0) return 0;
            double acc = 0;
            for (int k = 0; k < effs.Count; k++)
            {
                var e = effs[k];
                if (e.Cond != 0 && !Expressed(sim, plan, e)) continue;
                acc += (e.Verdict - 128) / 127.0;
            }
            return acc < -1 ? -1 : acc > 1 ? 1 : acc;
        }
    }
}
