namespace Buddies.Evolution.Organism
{
    // ---------------------------------------------------------------------
    //  Growth of the bodily form toward its adult size: underfed growth is
    //  missed and lowers the ceiling, and old age lets the size sag again.
    // ---------------------------------------------------------------------
    public static class FormGrowth
    {
        // the nourishment surplus, 0..1: half the sum of three chemicals,
        // mapped from 40..100
        public static double Surplus(Sim sim)
        {
            float[] C = sim.Chem;
            // The nourishment level is half the sum of chemicals 24, 46 and 207, so a level of 70
            // gives a surplus of 0.5.
            double lvl = (C[24] + C[46] + C[207]) / 2.0;
            double sur = (lvl - 40.0) / 60.0;
            return sur < 0 ? 0 : sur > 1 ? 1 : sur;
        }

        // the growth ceiling: the adult size less half the missed growth,
        // never under 0.5
        public static double Target(FormPhen p, double missed)
        {
            return System.Math.Max(0.5, p.AdultSize - missed * 0.5);
        }

        // the stunting measure: 1 - (ceiling/AdultSize)^3
        public static double Stunt(FormPhen p, FormLife F)
        {
            double r = Target(p, F.Missed) / p.AdultSize;
            // For example, adult size 1.5 with 0.4 missed gives a ceiling of 1.3, r about 0.867,
            // and stunt about 0.35.
            return System.Math.Max(0.0, 1.0 - r * r * r);
        }

        // the whole-body math, separate from Grow so a test can drive it
        // with an exact surplus and amino gate
        public static double Step(FormPhen p, ref double size, ref double missed, ref double peak,
            double v, double ageRate, double lifespan, double surplus, bool aminoOk, int stage)
        {
            // An adult size at or under 0.5 leaves no span to grow, so the step is zero.
            if (v <= 0) return 0;
            double span = p.AdultSize - 0.5;
            if (span <= 0) return 0;
            // The growth potential scales with v, GH sensitivity over 255, the age rate over the
            // lifespan, the growth rate, and the span's ratio to 0.5.
            double potential = v * p.GhSens / 255.0 * 3.8 * ageRate / System.Math.Max(1, lifespan)
                * p.GrowthRate * span / 0.5;
            double grown = potential * surplus;
            if (!aminoOk) grown *= 0.25;
            // missed growth counts only through stage 2, and before the
            // target, so this step's own shortfall lowers the ceiling
            if (stage <= 2) missed += potential - grown;
            double target = Target(p, missed);
            // Growth is clipped at the lowered ceiling but never negative, so size does not shrink
            // here.
            if (size + grown > target) grown = System.Math.Max(0, target - size);
            size += grown;
            // the peak is the largest size the sim has reached
            if (size > peak) peak = size;
            return grown;
        }

        // Old age strips size back: none through life fraction 0.72, then
        // limit = peak * (1 - 0.1 * t)^(1/3), t = (lifeF - 0.72) / 0.28
        // capped at 1
        public static double ElderSize(double peak, double lifeF)
        {
            if (lifeF <= 0.72) return peak;
            double t = System.Math.Min(1.0, (lifeF - 0.72) / 0.28);
            return peak * System.Math.Pow(1.0 - 0.1 * t, 1.0 / 3.0);
        }

        // the size at a life stage: the stage's scale stretched from 0.5 to
        // the adult size
        public static double SizeAt(FormPhen p, int st)
        {
            // Out-of-range stages are clamped to 0..4 before indexing STAGE_SCALE.
            double s = Norvanor.STAGE_SCALE[st < 0 ? 0 : (st > 4 ? 4 : st)];
            // A stage scale of 0.5 maps to 0.5 and a scale of 1 maps to the adult size.
            return 0.5 + (s - 0.5) / 0.5 * (p.AdultSize - 0.5);
        }

        // one growth step: a trial step prices the growth, the develop
        // reserve pays for it, and without the reserve growth runs at a
        // quarter
        internal static void Grow(Sim sim, double v)
        {
            BodyLife B = sim.Body;
            FormLife F = sim.Form;
            FormPhen p = FormPhen.Of(sim);
            if (B == null || F == null || v <= 0) return;
            double lifespan = sim.Lifespan > 0 ? sim.Lifespan : 1;
            double surplus = Surplus(sim);
            double size = B.Size, missed = F.Missed, peak = F.Peak;
            // The trial step runs on copies with amino assumed, and the 300 scale prices growth in
            // chemical 47 units.
            double dB = Step(p, ref size, ref missed, ref peak, v, B.AgeRate, lifespan,
                surplus, true, sim.LifeStageIdx) * 300.0;
            double draw = sim.Chem[47];
            bool aminoOk = draw >= dB;
            // The real step restarts from the stored state so the trial leaves no trace. It runs
            // with the actual gate and pays the same price.
            double size2 = B.Size, missed2 = F.Missed, peak2 = F.Peak;
            double dG = Step(p, ref size2, ref missed2, ref peak2, v, B.AgeRate, lifespan,
                surplus, aminoOk, sim.LifeStageIdx);
            if (aminoOk) sim.Chem[47] = (float)(draw - dG * 300.0);
            B.Size = size2;
            F.Missed = missed2;
            F.Peak = peak2;
        }

        // the elder sag: past 0.72 of life the size is held under ElderSize
        internal static void Elder(Sim sim)
        {
            BodyLife B = sim.Body;
            FormLife F = sim.Form;
            if (B == null || F == null) return;
            double lifespan = sim.Lifespan > 0 ? sim.Lifespan : 1;
            double life = B.BioAge / lifespan;
            if (life <= 0.72) return;
            double limit = ElderSize(F.Peak, life);
            // This only ever lowers the size. A sim already below the limit keeps its size.
            if (limit < B.Size) B.Size = limit;
        }
    }
}
