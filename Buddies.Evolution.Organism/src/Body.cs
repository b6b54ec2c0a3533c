using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The body of a body genome: organ health and efficiency, damage and its accounts, ageing by
    /// biological time, the gut, growth, drinking and the body's read-outs. The state lives in
    /// BodyLife (sim.Body); the organ health itself in sim.OrganLF, capped by BodyLife.LT.
    /// </summary>
    public static class Body
    {
        /// <summary>The chemicals whose overflow past a full store counts as waste, one account each.</summary>
        public static readonly int[] WASTE_CHEMS = { Norvanor.GLUCOSE, Norvanor.GLYCOGEN, Norvanor.STORED_FAT, Norvanor.AMINO, Norvanor.WATER };
        /// <summary>The stores a reaction cannot fill past 255.</summary>
        static readonly int[] STORE_CHEMS = { 24, 39, 41, 46, 47, 48, 62, 63, Norvanor.STORED_BODYFAT };
        /// <summary>The hormones the hormone read-out lists.</summary>
        static readonly int[] HORMONES = { 9, 10, 11, 12, 13, 36, 52, 53, 54, 55 };
        /// <summary>When set, a store that holds a reaction back marks its enzyme in HoldMask.</summary>
        public static bool TraceOn;

        const int SOURCES = DMG.COUNT;
        const double WATER_SENSE_STEP_U = 6.0;

        // ---------------------------------------------------------------- what has a body

        /// <summary>A body genome: the body (31), mind (32) and form (34) editions.</summary>
        public static bool IsBodyGenome(Genome g)
        {
            if (g == null || g.Meta == null) return false;
            int v = g.Meta.GenomeVersion;
            return v == 31 || v == 32 || v == 34;
        }

        public static bool IsBody(Sim sim) { return sim != null && IsBodyGenome(sim.Genome); }

        /// <summary>A new body: every expressed organ's anatomy at its hereditary life-force, born
        /// at the birth size and counting the genes it pays for.</summary>
        public static BodyLife NewLife(Sim sim)
        {
            var b = new BodyLife();
            if (sim.Plan != null)
                foreach (int id in sim.Plan.OrganIds)
                    if (id >= 0 && id < Norvanor.ORGAN_N) b.LT[id] = sim.Plan.OrganDefs[id].LifeForce;
            b.GeneCount = sim.Genome != null && sim.Genome.Genes != null ? sim.Genome.Genes.Count : 0;
            b.Size = BodyTune.SIZE_BORN;
            RefreshEff(sim, b);
            return b;
        }

        // ---------------------------------------------------------------- age

        /// <summary>Biological age: the body's own clock, or the bio clock without a body.</summary>
        public static double Age(Sim sim)
        {
            if (sim == null) return 0;
            return sim.Body != null ? sim.Body.BioAge : sim.Clocks.Bio;
        }

        /// <summary>Sets a life's age on both clocks and its stage from it.</summary>
        public static void SetAge(Sim sim, long age)
        {
            if (sim == null) return;
            if (age < 0) age = 0;
            sim.Clocks.Bio = age;
            if (sim.Body != null) sim.Body.BioAge = age;
            int last = Norvanor.LIFE_STAGES.Length - 1;
            if (sim.Lifespan > 0)
                sim.LifeStageIdx = Math.Min(last - 1, (int)Math.Floor((double)age / sim.Lifespan * last));
            if (sim.Body != null && sim.Form == null) sim.Body.Size = Math.Max(sim.Body.Size, Norvanor.STAGE_SCALE[sim.LifeStageIdx]);
        }

        /// <summary>
        /// One tick of the body's life: the ageing rate from its pace, stress, reserve, upkeep and
        /// hormesis, the biological clock, the elder sag, and what the body senses of water.
        /// </summary>
        public static void StepAge(Sim sim)
        {
            BodyLife B = sim.Body;
            if (B == null) return;
            float[] c = sim.Chem;
            B.CortAvg += (c[Norvanor.CORTISOL] - B.CortAvg) * BodyTune.CORT_RATE;
            // Mild stress strengthens (hormesis), strong stress wears.
            double cort = c[Norvanor.CORTISOL];
            B.Hormesis = B.Hormesis * BodyTune.HORM_KEEP + (cort > BodyTune.HORM_LO && cort < BodyTune.HORM_HI ? BodyTune.HORM_GAIN : 0);
            double fed = (c[Norvanor.GLUCOSE] + c[Norvanor.GLYCOGEN]) / 2.0;
            B.Reserve += (fed - B.Reserve) * (1 - BodyTune.ACCOUNT_KEEP);
            if (B.Reserve < BodyTune.FED_EASY) B.ReserveN++;
            B.FPace = Clamp(sim.RateMod <= 0 ? 1 : sim.RateMod, 0.5, 2);
            B.FStress = 1 + 0.8 * B.CortAvg / 255.0;
            B.FReserve = B.Reserve < BodyTune.FED_EASY ? 1 + 0.5 * (BodyTune.FED_EASY - B.Reserve) / BodyTune.FED_EASY : 1;
            B.FMaint = 1 + 0.5 * (1 - MeanEff(sim, B));
            B.FHorm = 1 - Math.Min(0.2, B.Hormesis * 0.01);
            double rate = B.FPace * B.FStress * B.FReserve * B.FMaint * B.FHorm;
            if (rate < BodyTune.AGE_RATE_MIN || rate > BodyTune.AGE_RATE_MAX)
            {
                B.RateClamps++;
                rate = Clamp(rate, BodyTune.AGE_RATE_MIN, BodyTune.AGE_RATE_MAX);
            }
            B.AgeRate = rate;
            B.BioAge += rate;
            if (sim.Form != null) FormGrowth.Elder(sim);
            SenseWater(sim, B);
        }

        static double MeanEff(Sim sim, BodyLife B)
        {
            if (sim.Plan == null || sim.Plan.OrganIds.Length == 0) return 1;
            double s = 0; int n = 0;
            foreach (int id in sim.Plan.OrganIds)
                if (id >= 0 && id < Norvanor.ORGAN_N && B.LT[id] > 0) { s += B.Eff[id]; n++; }
            return n > 0 ? s / n : 1;
        }

        /// <summary>Too old for its reserves: frailty past FRAIL_FROM of life.</summary>
        static bool Frail(Sim sim)
        {
            return sim.Lifespan > 0 && Age(sim) / sim.Lifespan >= BodyTune.FRAIL_FROM;
        }

        // ---------------------------------------------------------------- organs

        /// <summary>An organ's efficiency, 0..1 (1 without a body).</summary>
        public static double Eff(Sim sim, int organ)
        {
            BodyLife B = sim != null ? sim.Body : null;
            if (B == null) return 1.0;
            return organ >= 0 && organ < B.Eff.Length ? B.Eff[organ] : 0.0;
        }

        /// <summary>Each organ's efficiency: its health over the full life-force, scaled by how
        /// much of its upkeep was paid, and lowered by frailty late in life.</summary>
        public static void RefreshEff(Sim sim, BodyLife B)
        {
            if (B == null) return;
            double frail = 1.0;
            if (sim.Lifespan > 0)
            {
                double f = Age(sim) / sim.Lifespan - BodyTune.FRAIL_FROM;
                if (f > 0) frail = Math.Max(0.25, 1 - f * f * BodyTune.FRAIL_K);
            }
            for (int id = 0; id < B.Eff.Length; id++)
            {
                double lf;
                if (B.LT[id] <= 0 || !sim.OrganLF.TryGetValue(id, out lf)) { B.Eff[id] = 0; continue; }
                double paid = sim.OrganActive.TryGetValue(id, out bool act) && !act ? 0.5 * B.Paid[id] : 0.5 + 0.5 * Math.Min(1, B.Paid[id] <= 0 ? 1 : B.Paid[id]);
                B.Eff[id] = (float)Clamp(lf / Norvanor.LF_MAX * paid * frail, 0, 1);
            }
        }

        /// <summary>The damage accounts fade, so the top source is what hurts now.</summary>
        public static void FadeAccounts(BodyLife B)
        {
            if (B == null) return;
            double k = BodyTune.ACCOUNT_KEEP;
            for (int i = 0; i < B.Dmg.Length; i++) if (B.Dmg[i] != 0) B.Dmg[i] = B.Dmg[i] * k;
        }

        /// <summary>Damage to an organ from a source: its health falls, part of it scars the
        /// anatomy, and the source's account grows.</summary>
        public static void Damage(Sim sim, int organ, int source, double amount)
        {
            BodyLife B = sim != null ? sim.Body : null;
            if (B == null || !(amount > 0) || organ < 0 || organ >= Norvanor.ORGAN_N) return;
            if (source < 0 || source >= SOURCES) source = DMG.HARM;
            double lf;
            if (!sim.OrganLF.TryGetValue(organ, out lf)) return;
            double now = Math.Max(0, lf - amount);
            sim.OrganLF[organ] = now;
            B.LT[organ] = Math.Max(0, B.LT[organ] - amount * BodyTune.SCAR);
            B.Dmg[organ * SOURCES + source] += amount;
            if (now <= 0 && lf > 0 && organ < 64 && (B.DeadLogged & (1UL << organ)) == 0)
            {
                B.DeadLogged |= 1UL << organ;
                WorldStep.LogLife(sim, "lifeEvent", "its " + ORG.Name(organ) + " failed (" + DMG.NAMES[source] + ")");
            }
        }

        /// <summary>Wear that the closure could not mend, booked to old age.</summary>
        public static void Wore(Sim sim, int organ, double amount)
        {
            BodyLife B = sim != null ? sim.Body : null;
            if (B == null || !(amount > 0) || organ < 0 || organ >= Norvanor.ORGAN_N) return;
            B.Dmg[organ * SOURCES + DMG.OLD_AGE] += amount;
        }

        /// <summary>The damage source a harmful chemical books to.</summary>
        public static int SourceOfChem(int chem)
        {
            switch (chem)
            {
                case Norvanor.TOXIN: return DMG.TOXIN;
                case Norvanor.AMMONIA: case 50: return DMG.POISON;
                case Norvanor.WATER: return DMG.WATER;
                case 282: case 294: return DMG.VENOM;
                case 284: return DMG.BURNS;
                case 241: return DMG.STRAIN;
            }
            if (chem >= 80 && chem < 96) return DMG.INFECTION;
            return DMG.HARM;
        }

        /// <summary>The source with the largest account on an organ, or -1.</summary>
        static int TopSource(BodyLife B, int organ, out double top)
        {
            top = 0; int best = -1;
            if (B == null || organ < 0 || organ >= Norvanor.ORGAN_N) return -1;
            for (int s = 0; s < SOURCES; s++)
            {
                double d = B.Dmg[organ * SOURCES + s];
                if (d > top) { top = d; best = s; }
            }
            return best;
        }

        /// <summary>"heart failure (starvation)": the failed organ and what hurt it most.</summary>
        public static string FailureCause(Sim sim, int organ)
        {
            string what = ORG.FailureName(organ) + " failure";
            int s = TopSource(sim != null ? sim.Body : null, organ, out _);
            return s >= 0 ? what + " (" + DMG.NAMES[s] + ")" : what;
        }

        /// <summary>A death flag's cause, with the organ worst hurt when the flag names none.</summary>
        public static string FlagCause(Sim sim, string flag)
        {
            return string.IsNullOrEmpty(flag) ? "its body gave out" : flag;
        }

        // ---------------------------------------------------------------- metabolism

        /// <summary>Body mass: the cube of its size.</summary>
        public static double Mass(Sim sim)
        {
            double s = sim != null && sim.Body != null ? sim.Body.Size : BodyTune.SIZE_BORN;
            return s * s * s;
        }

        /// <summary>Kleiber's law for the upkeep: mass^0.75, from the grown mass the genome aims at
        /// (or from the size now, when KLEIBER_FROM_SIZE).</summary>
        public static double Kleiber(Sim sim)
        {
            double m;
            if (BodyTune.KLEIBER_FROM_SIZE) m = Mass(sim);
            else
            {
                FormPhen p = sim != null && sim.Form != null ? FormPhen.Of(sim) : null;
                m = p != null ? p.AdultMass : 1.0;
            }
            return Math.Pow(Math.Max(0.01, m), 0.75);
        }

        /// <summary>How well the heart moves blood to the other organs' reactions.</summary>
        public static double HeartFactor(BodyLife B)
        {
            return B == null ? 1.0 : 0.25 + 0.75 * B.Eff[ORG.HEART];
        }

        /// <summary>Walking speed: muscle and lungs, less its wounds.</summary>
        public static double SpeedFactor(Sim sim)
        {
            if (sim == null || sim.Body == null) return 1.0;
            double m = 0.4 + 0.3 * Eff(sim, ORG.MUSCLE) + 0.3 * Eff(sim, ORG.LUNGS);
            return m * BodyTrack.Mobility(sim);
        }

        /// <summary>How far the senses reach.</summary>
        public static double SenseFactor(Sim sim)
        {
            return sim == null || sim.Body == null ? 1.0 : 0.5 + 0.5 * Eff(sim, ORG.SENSES);
        }

        /// <summary>How fast the body follows the ambient temperature: skin and fat insulate.</summary>
        public static double ThermFactor(Sim sim)
        {
            if (sim == null || sim.Body == null) return 1.0;
            double fat = Math.Min(1, (sim.Chem[Norvanor.STORED_FAT] + sim.Chem[Norvanor.STORED_BODYFAT]) / 255.0);
            return Clamp(1.5 - 0.5 * Eff(sim, ORG.SKIN) - 0.5 * fat, 0.25, 1.5);
        }

        public static bool IsStoreChem(int chem) { return Array.IndexOf(STORE_CHEMS, chem) >= 0; }

        /// <summary>What spilled over a full store (v past 255) is booked as waste.</summary>
        public static void NoteOverflow(Sim sim, int chem, double v)
        {
            BodyLife B = sim != null ? sim.Body : null;
            if (B == null || !(v > 255)) return;
            int k = Array.IndexOf(WASTE_CHEMS, chem);
            if (k < 0) return;
            B.Waste += v - 255;
            if (k < B.WasteBy.Length) B.WasteBy[k] += v - 255;
        }

        /// <summary>What the body took in: the gut loads a meal's stimuli carry.</summary>
        public static void NoteStim(Sim sim, int stim, double strength)
        {
            BodyLife B = sim != null ? sim.Body : null;
            if (B == null || !(strength > 0)) return;
            if (stim >= 27 && stim <= 30) B.Eaten += strength;
        }

        /// <summary>Growth toward the stage's size, paid in amino acids; a form grows by its own
        /// curve (FormGrowth).</summary>
        public static void Grow(Sim sim, double v)
        {
            BodyLife B = sim != null ? sim.Body : null;
            if (B == null || !(v > 0)) return;
            if (sim.Form != null) { FormGrowth.Grow(sim, v); return; }
            int st = sim.LifeStageIdx >= 0 && sim.LifeStageIdx < Norvanor.STAGE_SCALE.Length ? sim.LifeStageIdx : 0;
            double target = Norvanor.STAGE_SCALE[st];
            if (B.Size >= target) return;
            double life = sim.Lifespan > 0 ? sim.Lifespan : 1;
            double step = Math.Min(target - B.Size, v / 255.0 * BodyTune.GROW_K / life * B.AgeRate);
            double cost = step * BodyTune.GROW_AMINO;
            if (sim.Chem[Norvanor.AMINO] >= cost) sim.Chem[Norvanor.AMINO] = (float)(sim.Chem[Norvanor.AMINO] - cost);
            else step *= BodyTune.GROW_NO_AMINO;
            B.Size += step;
        }

        // ---------------------------------------------------------------- the gut

        /// <summary>How full the gut is, 0..255, against a capacity that grows with the cube root
        /// of mass.</summary>
        public static double GutSig(Sim sim)
        {
            if (sim == null || sim.Body == null) return 0;
            float[] c = sim.Chem;
            double gut = (double)c[Norvanor.GUT_SUGAR] + c[Norvanor.GUT_STARCH] + c[Norvanor.GUT_FAT] + c[Norvanor.GUT_PROTEIN];
            double cap = BodyTune.GUT_CAPACITY * Math.Pow(Math.Max(1e-3, Mass(sim)), 1.0 / 3.0);
            return Clamp(255.0 * gut / cap, 0, 255);
        }

        /// <summary>A full gut turns food away (counted).</summary>
        public static bool GutRefuses(Sim sim, Norvanor.KindInfo info)
        {
            BodyLife B = sim != null ? sim.Body : null;
            if (B == null || info == null) return false;
            if (GutSig(sim) < 245) return false;
            B.Refused++;
            return true;
        }

        // ---------------------------------------------------------------- water

        /// <summary>
        /// The water sense: the nearest drinkable water within SMELL_WATER_U, else the remembered
        /// place (KNOWN_SIG), sets WaterSig and the body's water memory.
        /// </summary>
        static void SenseWater(Sim sim, BodyLife B)
        {
            World w = sim.World;
            ValeShared v = w != null ? w.Shared : null;
            if (w == null || w.Dim != 2 || v == null || (v.Ground == null && v.Wilds == null)) { sim.WaterSig = 0; return; }
            double span = w.Span > 0 ? w.Span : 64;
            if (NearestWater(v, w.X, w.Y, span, BodyTune.SMELL_WATER_U * Math.Max(0.25, SenseFactor(sim)), out double wx, out double wy, out double du))
            {
                B.WaterOk = true; B.WaterX = wx; B.WaterY = wy; B.WaterT = v.Tick;
                B.SmellOk = true;
                sim.WaterSig = Clamp(255.0 * (1 - du / BodyTune.SMELL_WATER_U), 1, 255);
            }
            else
            {
                B.SmellOk = false;
                // A remembered place keeps a steady signal until it is given up.
                sim.WaterSig = B.WaterOk ? BodyTune.KNOWN_SIG * Math.Max(0, 1 - (double)B.MemStall / BodyTune.MEM_GIVE_UP) : 0;
            }
        }

        /// <summary>What water is under a point: the wilds' answer (the ground's pools and streams
        /// where the vale has ground, else its pond and puddles), 0 for none.</summary>
        static int WadeAt(ValeShared v, double x, double y)
        {
            if (v.Wilds != null) return Wilds.WadeAt(v, v.Wilds, x, y);
            return v.Ground != null ? Ground.WadeAt(v, x, y) : 0;
        }

        /// <summary>
        /// How far (x, y) lies from the nearest water way (a pool or stream of the ground, else the
        /// pond and puddles), in span units: 0 standing in it, +infinity when none lies within
        /// maxU. The rings are half a ground cell (span / 128) apart, so a view can ask whether a
        /// body stands within a cell of the water.
        /// </summary>
        public static double WaterWayU(ValeShared v, double x, double y, double maxU = 8.0)
        {
            if (v == null || (v.Ground == null && v.Wilds == null)) return double.PositiveInfinity;
            double span = v.Span > 0 ? v.Span : 64;
            if (WadeAt(v, x, y) != 0) return 0;
            double step = span / 128.0;
            for (double r = step; r <= maxU + 1e-9; r += step)
            {
                int n = Math.Min(64, Math.Max(8, (int)Math.Ceiling(2 * Math.PI * r / step)));
                for (int k = 0; k < n; k++)
                {
                    double a = k * 2 * Math.PI / n;
                    double px = x + r / span * Math.Cos(a), py = y + r / span * Math.Sin(a);
                    if (px < 0 || px > 1 || py < 0 || py > 1) continue;
                    if (WadeAt(v, px, py) != 0) return r;
                }
            }
            return double.PositiveInfinity;
        }

        /// <summary>The nearest wadeable water from (x, y), searched ring by ring out to maxU units.</summary>
        static bool NearestWater(ValeShared v, double x, double y, double span, double maxU, out double wx, out double wy, out double du)
        {
            wx = x; wy = y; du = 0;
            if (WadeAt(v, x, y) != 0) return true;
            for (double r = WATER_SENSE_STEP_U; r <= maxU; r += WATER_SENSE_STEP_U)
            {
                int n = Math.Max(8, (int)(r * 1.5));
                for (int k = 0; k < n; k++)
                {
                    double a = k * 2 * Math.PI / n;
                    double px = x + r / span * Math.Cos(a), py = y + r / span * Math.Sin(a);
                    if (px < 0 || px > 1 || py < 0 || py > 1) continue;
                    if (WadeAt(v, px, py) != 0) { wx = px; wy = py; du = r; return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// The drink act: at water (within DRINK_AT_U) a draught every DRINK_EVERY ticks, else the
        /// walk to the water it senses or remembers; a memory that stops getting closer is given
        /// up after MEM_GIVE_UP steps.
        /// </summary>
        public static void Drink(Sim sim, double sp)
        {
            BodyLife B = sim != null ? sim.Body : null;
            World w = sim != null ? sim.World : null;
            ValeShared v = w != null ? w.Shared : null;
            if (B == null || w == null || v == null) return;
            double span = w.Span > 0 ? w.Span : 64;
            if (!B.WaterOk) { B.RefusedDrinks++; return; }
            double du = World2D.DistU(span, w.X, w.Y, B.WaterX, B.WaterY);
            if (du <= BodyTune.DRINK_AT_U || WadeAt(v, w.X, w.Y) != 0)
            {
                B.TripMode = 0; B.MemStall = 0; B.MemBest = 1e9;
                if (sim.Chem[Norvanor.WATER] >= BodyTune.WATER_FULL - 1) { B.RefusedDrinks++; return; }
                if (B.LastDrink >= 0 && v.Tick - B.LastDrink < BodyTune.DRINK_EVERY) return;
                BiochemStep.FireStim(sim, 31, BodyTune.DRAUGHT, 0);
                B.Drinks++;
                B.LastDrink = v.Tick;
                int wade = WadeAt(v, w.X, w.Y);
                B.DrinksBy[Math.Max(0, Math.Min(3, wade))]++;
                if (!B.DidDrink) { B.DidDrink = true; WorldStep.LogLife(sim, "milestone", "first drink"); }
                return;
            }
            // Walk toward the water; progress resets the give-up count.
            B.TripMode = B.SmellOk ? 1 : 2;
            B.TripX = B.WaterX; B.TripY = B.WaterY; B.TripDist = du;
            if (du < B.MemBest - 0.5) { B.MemBest = du; B.MemStall = 0; }
            else if (++B.MemStall >= BodyTune.MEM_GIVE_UP) { B.WaterOk = false; B.MemOk = false; B.MemStall = 0; B.MemBest = 1e9; B.TripMode = 3; return; }
            B.MemOk = true; B.MemX = B.WaterX; B.MemY = B.WaterY;
            World2DStep.SteerToward(sim, w, B.WaterX, B.WaterY, sp);
        }

        // ---------------------------------------------------------------- mating

        /// <summary>Fertile: of breeding stage, not frail, with its sex organ sound.</summary>
        public static bool Fertile(Sim sim)
        {
            if (sim == null || !sim.Alive) return false;
            if (sim.LifeStageIdx < 2 || sim.LifeStageIdx > 5) return false;
            if (sim.Body == null) return true;
            return !Frail(sim) || sim.LifeStageIdx < 5;
        }

        /// <summary>Two lives can breed only within one genome edition.</summary>
        public static bool SameFormat(Sim a, Sim b)
        {
            if (a == null || b == null || a.Genome == null || b.Genome == null) return false;
            return a.Genome.Meta.GenomeVersion == b.Genome.Meta.GenomeVersion;
        }

        // ---------------------------------------------------------------- read-outs

        public static List<OrganRow> OrganReport(Sim sim)
        {
            var rows = new List<OrganRow>();
            BodyLife B = sim != null ? sim.Body : null;
            if (B == null || sim.Plan == null) return rows;
            foreach (int id in sim.Plan.OrganIds)
            {
                if (id < 0 || id >= Norvanor.ORGAN_N) continue;
                double lf; bool present = sim.OrganLF.TryGetValue(id, out lf);
                int top = TopSource(B, id, out double topD);
                rows.Add(new OrganRow
                {
                    Id = id, Name = ORG.Name(id), Vital = ORG.IsVital(id), Stl = lf, Ltl = B.LT[id], Eff = B.Eff[id],
                    PaidPct = 100.0 * B.Paid[id], Present = present && B.LT[id] > 0,
                    Active = sim.OrganActive.TryGetValue(id, out bool act) && act, Dead = present && lf <= 0,
                    TopSource = top >= 0 ? DMG.NAMES[top] : null, TopDamage = topD,
                });
            }
            return rows;
        }

        public static AgeReport AgeReportOf(Sim sim)
        {
            BodyLife B = sim != null ? sim.Body : null;
            var r = new AgeReport();
            if (sim == null) return r;
            r.Bio = sim.Clocks.Bio;
            r.Lifespan = sim.Lifespan;
            double life = sim.Lifespan > 0 ? sim.Lifespan : 1;
            r.LifeFrac = sim.Clocks.Bio / life;
            if (B == null) { r.BioAge = sim.Clocks.Bio; r.BioFrac = r.LifeFrac; r.AgeRate = 1; return r; }
            r.BioAge = B.BioAge; r.AgeRate = B.AgeRate; r.Pace = B.FPace; r.Stress = B.FStress;
            r.Reserve = B.FReserve; r.Hormesis = B.FHorm; r.BioFrac = B.BioAge / life;
            r.ReserveLevel = B.Reserve; r.Maintenance = B.FMaint; r.CortisolAvg = B.CortAvg;
            r.HormesisLevel = B.Hormesis; r.Size = B.Size; r.Frail = Frail(sim); r.RateClamps = B.RateClamps;
            return r;
        }

        public static List<ChemRow> HormoneReport(Sim sim) { return Rows(sim, HORMONES); }

        public static List<ChemRow> StoresReport(Sim sim) { return Rows(sim, STORE_CHEMS); }

        static List<ChemRow> Rows(Sim sim, int[] ids)
        {
            var rows = new List<ChemRow>();
            if (sim == null || sim.Body == null) return rows;
            foreach (int id in ids) rows.Add(new ChemRow { Chem = id, Name = BodyChem.Name(id), V = sim.Chem[id] });
            return rows;
        }

        static double Clamp(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }
    }
}
