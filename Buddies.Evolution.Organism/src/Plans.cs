namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// A plan is a short sentence a buddy carries and works through one step at a time. A step is a
    /// packed int - verb in bits 8..15, noun in bits 0..7, a state index in bits 16..19.
    /// </summary>
    public static class Plans
    {
        // verb in bits 8..15, noun in bits 0..7.
        public static int Step(int verb, int noun)
            => ((verb & 0xFF) << 8) | (noun & 0xFF);

        // verb, noun and a state index in bits 16..19.
        public static int Step(int verb, int noun, int index)
            => ((index & 15) << 16) | ((verb & 0xFF) << 8) | (noun & 0xFF);
        public static int VerbOf(int s) => (s >> 8) & 255;
        public static int NounOf(int s) => s & 255;
        public static int IndexOf(int s) => (s >> 16) & 15;

        // A step from outside is either nothing or a real step.
        public static int SanStep(int s)
        {
            // A negative value or any bit above 19 cannot be a packed step, so it reads as no step
            // rather than being masked down.
            if (s < 0 || (s >> 20) != 0)
                return PlanVerb.NONE;
            int verb = VerbOf(s), noun = NounOf(s);
            // Verb NONE is rejected here, so a step that survives always names a real verb; noun
            // NONE is allowed.
            return verb > PlanVerb.NONE && verb < PlanVerb.COUNT && noun >= 0 && noun < PlanNoun.COUNT
                ? s : PlanVerb.NONE;
        }

        /// <summary>
        /// Stage 0 carries no plan at all, stage 1 only two-step sentences, and later stages the
        /// full length.
        /// </summary>
        public static int PlanMax(int stage) => stage <= 0 ? 0
            : stage == 1 ? 2 : CraftTune.PLAN_STEPS;

        // ----- sim driver -----

        internal static bool Begin(Sim sim, CraftLife L, int goal, int target, long round)
        {
            // A buddy too young to plan loses any sentence it held, so Current reads NONE for it.
            if (PlanMax(sim.LifeStageIdx) <= 0) { L.Plan = null; return false; }
            // The plan object is reused across sentences instead of being allocated each time.
            Plan p = L.Plan ?? (L.Plan = new Plan());
            p.Goal = goal; p.Target = target;
            p.N = 0; p.Step = 0; p.Since = round; p.Paused = false;
            // Old steps are wiped so a shorter new sentence never exposes a tail from the previous
            // one.
            for (int i = 0; i < p.Steps.Length; i++) p.Steps[i] = PlanVerb.NONE;
            return true;
        }

        // Append a step; a sentence full for the stage is just cut short.
        internal static void Add(Sim sim, CraftLife L, int step)
        {
            Plan p = L.Plan;
            // Extra steps are dropped silently; both the stage limit and the array length cap the
            // count.
            if (p == null || step == PlanVerb.NONE || p.N >= PlanMax(sim.LifeStageIdx) || p.N >= p.Steps.Length) return;
            p.Steps[p.N++] = step;
        }

        public static int Current(CraftLife L)
        {
            Plan p = L == null ? null : L.Plan;
            // Reads NONE for a missing, empty or overrun plan, so callers need no separate checks.
            return p != null && p.N > 0 && p.Step < p.N ? p.Steps[p.Step] : PlanVerb.NONE;
        }

        // The buddy has just done a verb: advance past the first matching step still ahead. Returns
        // whether the sentence is now finished.
        internal static bool Done(CraftLife L, int verb)
        {
            Plan p = L == null ? null : L.Plan;
            if (p == null) return false;
            // The search starts at the current step, so a verb done earlier than planned skips the
            // steps between.
            for (int i = p.Step; i < p.N; i++)
            {
                if (VerbOf(p.Steps[i]) != verb) continue;
                // On the last step the index stays on it rather than running past N, keeping
                // Current on the final step.
                if (i + 1 >= p.N) { p.Step = p.N - 1; return true; }
                p.Step = i + 1;
                return false;
            }
            return false;
        }

        // Re-point the sentence at a step. Out of range is clamped; an empty or missing plan is left
        // alone.
        internal static void At(CraftLife L, int i)
        {
            Plan p = L == null ? null : L.Plan;
            // An index of -3 becomes 0 and one of N or more becomes N-1.
            if (p != null && p.N > 0) p.Step = i < 0 ? 0 : (i >= p.N ? p.N - 1 : i);
        }

        internal static void Clear(CraftLife L) { if (L != null) L.Plan = null; }
        internal static void Pause(CraftLife L, bool on) { Plan p = L == null ? null : L.Plan; if (p != null) p.Paused = on; }
        public static bool Is(CraftLife L, int goal, int target)
        {
            Plan p = L == null ? null : L.Plan;
            // A target of -2 matches any target, so callers can test the goal alone.
            return p != null && p.Goal == goal && (target == -2 || p.Target == target);
        }
    }
}
