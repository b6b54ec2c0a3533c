using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The per-tick system chain. StepBraintick(sim) = one brain-tick (the
    /// brain engine). StepBiotick(sim) = one bio-tick: world, biochemistry,
    /// immune and body tracking, novelty quench, social and heard decay,
    /// age and comfort, drives, development, rhythms, world model, replay,
    /// instincts, life stage, temperature, trace, wound and death.
    /// Run(sim, n): per bio-tick BRAIN_PER_BIO brain-ticks + 1 bio-tick.
    /// </summary>
    public static class Step
    {
        // ---- typed step constants ---
        public const double NOVELTY_BASE = 15.0;   // steady-state novelty
        /// <summary>
        /// Fraction of the novelty excess over NOVELTY_BASE taken off c[22] each bio-tick. Example:
        /// c[14]=65 gives an excess of 50, so c[22] drops by 0.4.
        /// </summary>
        public const double NOVELTY_QUENCH = 0.008;
        /// <summary>
        /// Brain-ticks run before each bio-tick. Changing it changes the Brain:Bio clock ratio of
        /// every run.
        /// </summary>
        public const int BRAIN_PER_BIO = 4;
        public const double WOUND_CLOSE = 0.05;
        public const double WOUND_REST_BONUS = 3.0;
        public const double SCAR_FRAC = 0.25;
        public const double WOUND_HEAL_EMIT = 0.02;
        /// <summary>
        /// Injury at or above this value starts the mortal-wound timer.
        /// </summary>
        public const double WOUND_MORTAL = 200.0;
        /// <summary>
        /// Number of consecutive bio-ticks at mortal injury before the death flag is set. Example:
        /// the flag appears on the 601st such tick.
        /// </summary>
        public const int WOUND_MORTAL_TICKS = 600;
        public const double TEMP_SET = 128.0;
        public const double TEMP_TRACK = 0.02;
        public const double THERM_REG = 0.06;
        public const double THERM_COST = 0.3;
        public const double THERM_STRESS_RATE = 0.008;
        public const double TRACE_RATE = 0.003;

        // ---- the seeded draw wrappers: every draw comes from the buddy's
        //      own rng stream. ------
        public static int Draw(Sim sim, int lo, int hi)
        {
            // Copy the state out, advance it, then write it back, so every draw consumes the
            // buddy's own stream in call order. Reordering draws changes every later result of a
            // seeded run.
            uint s = sim.Rng;
            int r = Rng.StreamInt(ref s, lo, hi);
            sim.Rng = s;
            return r;
        }

        public static double DrawF(Sim sim)
        {
            uint s = sim.Rng;
            double r = Rng.StreamNext(ref s);
            sim.Rng = s;
            return r;
        }

        /// <summary>Record a life milestone on the buddy ({t, kind, note});
        /// capped at 512 so a long run stays bounded.</summary>
        public static void LogLife(Sim sim, string kind, string note)
        {
            // Once 512 entries exist, later milestones are dropped silently.
            if (sim.LifeLog.Count < 512)
                sim.LifeLog.Add(new LifeLogEntry
                {
                    T = sim.Clocks.Bio,
                    Kind = kind,
                    Note = note,
                });
        }

        /// <summary>Typed die(): first cause sticks;
        /// LifeStageIdx = the last stage + the death entry.</summary>
        public static void Die(Sim sim, string cause)
        {
            // The first cause sticks, because later calls return before overwriting it.
            if (!sim.Alive)
                return;
            sim.Alive = false;
            sim.DeathCause = cause;
            // The last life stage is reserved for death.
            sim.LifeStageIdx = Norvanor.LIFE_STAGES.Length - 1;
            // This bypasses LogLife's cap, so a death entry is always recorded, even when the log
            // is full.
            sim.LifeLog.Add(new LifeLogEntry
            {
                T = sim.Clocks.Bio,
                Kind = "death",
                Note = cause,
            });
        }

        // ---- the per-bio-tick chain --------------

        /// <summary>
        /// The typed StepBiotick: the bio-tick systems over the chemistry,
        /// the World (compiled from the genome seed on first use), ending
        /// with the death checks, then the brain-mind bio steps when
        /// Sim.Brain.Mind and still alive (MindSelf.Biotick).
        /// </summary>
        public static void StepBiotick(Sim sim)
        {
            if (!sim.Alive)
                return;
            // Plan and World are built lazily on the first tick and then reused.
            if (sim.Plan == null)
                sim.Plan = BiochemPlan.Compile(sim.Genome);
            // The creature's home plane, compiled from the seed on first use.
            if (sim.World == null)
                sim.World = Buddies.Evolution.Organism.World.Create(sim.GenomeSeed);
            WorldStep.StepWorld(sim);
            Doors.DrainSay(sim);
            BiochemStep.StepBiochem(sim, sim.Plan); // relax + metabolism
            if (sim.Body != null)
                Immune.Step(sim);
            if (sim.Diploid != null && sim.Diploid.Form)
                BodyTrack.Biotick(sim);
            foreach (int id in sim.Plan.OrganIds)
            {
                // Only organs that have an entry in OrganLF are copied; the others keep their
                // previous value.
                if (sim.OrganLF.TryGetValue(id, out double f))
                    sim.Organs[id] = f;
            }
            float[] c = sim.Chem;
            // Novelty quenches toward a small non-zero baseline.
            double extra = c[14] - NOVELTY_BASE;
            // Only an excess above the baseline quenches; novelty never falls below 0.
            if (extra > 0.0)
                c[22] = (float)Math.Max(0.0, c[22] - extra * NOVELTY_QUENCH);
            // socialContact decays ~10%/tick; below 0.5 it zeroes.
            if (sim.SocialContact != 0.0)
            {
                // Example: starting at 10, it falls to 0.5 after about 29 ticks and snaps to 0 on
                // the next tick.
                sim.SocialContact *= 0.9;
                if (sim.SocialContact < 0.5)
                    sim.SocialContact = 0.0;
            }
            // heardRecency decays slowly (~half in 130 ticks).
            if (sim.HeardRecency != 0.0)
            {
                // 0.995^130 is about 0.52, hence roughly half in 130 ticks.
                sim.HeardRecency *= 0.995;
                if (sim.HeardRecency < 0.5)
                    sim.HeardRecency = 0.0;
            }
            // body aging
            if (sim.Body != null)
                Body.StepAge(sim);
            // comfort
            c[15] = (float)Math.Max(0.0, 255.0 * (1.0 - Math.Min(1.0,
                Body.Age(sim) / Math.Max(1, sim.Lifespan))));
            // drives: the legacy fixed-layout sum, or the repertoire's drive
            // channels scaled by their gains (128 = unity).
            Repertoire rep = sim.Rep;
            double driveTotal;
            if (rep.IsLegacy)
                driveTotal = (double)c[16] + c[17] + c[18] + c[19] + c[20] + c[21] + c[22] + c[23];
            else
            {
                driveTotal = 0.0;
                for (int i = 0; i < rep.D; i++)
                {
                    double v = c[rep.Drives[i]];
                    int gain = rep.DriveGain[i];
                    // A gain of 128 is unity and skips the multiply. Example: gain 64 halves the
                    // channel.
                    driveTotal += gain == 128 ? v : v * (gain / 128.0);
                }
            }
            // Null on the first tick, so no change can be measured then.
            if (sim.PrevDriveTotal != null)
            {
                double refreshed = (double)sim.PrevDriveTotal - driveTotal;
                // A falling drive total raises c[3] by half the drop. A rising total raises c[4]
                // by half the rise. Both are capped at 255.
                if (refreshed > 0.0)
                    c[3] = (float)Math.Min(255.0, c[3] + refreshed * 0.5);
                else if (refreshed < 0.0)
                    c[4] = (float)Math.Min(255.0, c[4] - refreshed * 0.5);
            }
            sim.PrevDriveTotal = driveTotal;
            // the develop step runs once per 256 bio-ticks.
            if (sim.Clocks.Bio % 256L == 0L)
                Mind.StepDevelopment(sim);
            Mind.RhythmTick(sim);
            if (sim.Body == null)
                WorldStep.AmbientGerm(sim);
            Mind.StepWorldModel(sim);
            // Dream replay: one stored episode into the value decoder.
            Mind.ReplayTick(sim);
            if (sim.Brain != null && sim.Brain.Mind)
                MindBehave.InstinctTick(sim);
            // life stage (the last stage is reserved for death).
            int lastStage = Norvanor.LIFE_STAGES.Length - 1;
            // Capped at lastStage-1, so ageing never reaches the death stage. The stage only moves
            // forward.
            int lsi = Math.Min(lastStage - 1, (int)Math.Floor((Body.Age(sim) / sim.Lifespan) * lastStage));
            if (lsi > sim.LifeStageIdx)
            {
                sim.LifeStageIdx = lsi;
                LogLife(sim, "lifeEvent", "became " + Norvanor.LIFE_STAGES[lsi]);
            }
            // Body temperature adapts toward the ambient temperature.
            double tg = WorldStep.AmbTempOf(sim.World.X);
            double start = sim.BodyTemp;
            if (sim.World.Dim == 2 && sim.World.Shared != null
                && sim.World.Shared.Wilds != null)
                tg += Wilds.TempOffset(sim);
            // fever while the immune warm window is open
            if (sim.Body != null && sim.Body.Immune.WarmUntil > sim.Clocks.Bio)
                tg += 12.0;
            // Move 2% toward the ambient target, scaled by the body's thermal factor when there is
            // a body.
            start += (tg - start) * (sim.Body != null
                ? 0.02 * Body.ThermFactor(sim) : 0.02);
            // regulation toward the set-point; heat stress = |T - set-point|
            double thermSet = sim.Body != null ? Immune.SetPoint(sim) : TEMP_SET;
            // Regulation then removes 6% of the remaining gap to the set-point.
            double correction = (thermSet - start) * THERM_REG;
            sim.BodyTemp = start + correction;
            double stress = Math.Abs(sim.BodyTemp - thermSet);
            sim.ThermStress = stress;
            if (stress > 2.0 && EnergyProbe.On(sim))
                EnergyProbe.Note(1,
                    "thermoregulation",
                    Math.Max(0.0, c[1]
                        - Math.Abs(correction) * THERM_COST) - c[1]);
            // Cooling a body creature spends c[41]. Every other correction past 2 degrees of
            // stress spends c[1].
            if (stress > 2.0 && sim.Body != null && correction < 0.0)
                c[41] = (float)
                    Math.Max(0.0, c[41] + correction * THERM_COST);  // spend
            else if (stress > 2.0)
                c[1] = (float)Math.Max(0.0,
                    c[1] - Math.Abs(correction) * THERM_COST);
            // Only stress above 12 feeds c[10]. Example: stress 22 adds 0.08.
            if (stress > 12.0)
                c[10] = (float)Math.Min(255.0, c[10] + (stress - 12.0) * 0.008);

            // trace load: the last action charges the trace.
            if (sim.LastAction == 1)
                sim.TraceLoad = Math.Min(255.0, sim.TraceLoad + TRACE_RATE);
            // wound: closes at a fixed rate (resting closes faster); the
            // closed portion scars; the far end of the scale is fatal.
            if (sim.Injury > 0.0)
            {
                double raw = sim.Injury;
                c[8] = (float)Math.Min(255.0, c[8] + raw * 0.02);
                // Resting triples the close rate. Mend never exceeds the remaining injury, so
                // Injury stays at 0 or above.
                double mend = Math.Min(raw, WOUND_CLOSE * (sim.Awake ? 1.0 : 3.0));
                sim.Injury = raw - mend;
                sim.ScarLoad = Math.Min(255.0, sim.ScarLoad + mend * SCAR_FRAC);
                if (sim.Form != null)
                    FormScars.Heal(sim, mend);
                if (!sim.DidScar && sim.ScarLoad > 8.0)
                {
                    sim.DidScar = true;
                    LogLife(sim, "milestone", "a wound closed into a scar");
                }
                // Uses the injury from before this tick's mend. The timer resets as soon as the
                // injury dips below WOUND_MORTAL.
                if (raw >= WOUND_MORTAL)
                {
                    sim.Wtimer++;
                    if (sim.Wtimer > WOUND_MORTAL_TICKS)
                        sim.DeathFlag = "its wounds";
                }
                else sim.Wtimer = 0;
            }
            // starvation + death: a body creature uses the body death
            // causes (StepBodyDeath); a headless one keeps the
            // flag/brain/age chain.
            if (sim.Body != null)
                StepBodyDeath(sim);
            else if (sim.DeathFlag != null)
            {
                Die(sim, sim.DeathFlag);
                sim.DeathFlag = null;
            }
            else if (sim.OrganLF.TryGetValue(0, out double bi) && bi <= 0.0)
                Die(sim, "brain failure");
            else if (sim.Clocks.Bio >= sim.Lifespan)
                Die(sim, "old age");
            // Brain-mind bio steps, brain creatures only.
            if (sim.Alive && sim.Brain != null && sim.Brain.Mind)
                MindSelf.Biotick(sim);
            // The bio clock advances last, so everything in this tick sees the same Clocks.Bio.
            sim.Clocks.Bio += 1;
        }

        /// <summary>
        /// Body death causes: a set death flag wins; then a failed organ 0,
        /// 5 or 6 (named by Body.FailureCause); then old age by biological
        /// age.
        /// </summary>
        private static void StepBodyDeath(Sim sim)
        {
            if (sim.DeathFlag != null)
            {
                // A death flag outranks organ failure, and it is cleared so it fires only once.
                Die(sim, Body.FlagCause(sim, sim.DeathFlag));
                sim.DeathFlag = null;
                return;
            }
            if (sim.OrganLF.TryGetValue(0, out double live) && live <= 0.0)
            {
                Die(sim, Body.FailureCause(sim, 0));
                return;
            }
            if (sim.OrganLF.TryGetValue(5, out live) && live <= 0.0)
            {
                Die(sim, Body.FailureCause(sim, 5));
                return;
            }
            if (sim.OrganLF.TryGetValue(6, out live) && live <= 0.0)
            {
                Die(sim, Body.FailureCause(sim, 6));
                return;
            }
            if (sim.Body.BioAge >= sim.Lifespan)
                Die(sim, "old age");
        }

        /// <summary>The typed StepBraintick: BrainStep.StepBrain for a
        /// living creature. Brain is compiled from the genome on first
        /// use. After a death the brain clock still advances.</summary>
        public static void StepBraintick(Sim sim)
        {
            if (!sim.Alive)
            {
                // The brain clock keeps counting after death, so Brain stays at BRAIN_PER_BIO
                // times the number of Run iterations.
                sim.Clocks.Brain += 1;
                return;
            }
            if (sim.Brain == null)
                sim.Brain = Buddies.Evolution.Organism.Brain.Compile(
                    sim.Genome, sim.GenomeSeed);
            BrainStep.StepBrain(sim);
            sim.Clocks.Brain += 1;
        }

        /// <summary>
        /// The tick walk: for each bio-tick, BRAIN_PER_BIO × StepBraintick
        /// then StepBiotick. Returns the Sim for chaining.
        /// </summary>
        public static Sim Run(Sim sim, int bioticks)
        {
            // A negative count runs nothing.
            if (bioticks < 0)
                bioticks = 0;
            for (int i = 0; i < bioticks; i++)
            {
                for (int b = 0; b < BRAIN_PER_BIO; b++)
                    StepBraintick(sim);
                StepBiotick(sim);
            }
            return sim;
        }
    }
}
