/*
 * Carries out an organism's care actions for itself or a neighbour, and the operator's care tools.
 * Act dispatches on an action code. A lick posts care for the largest unhealed wound in the region
 * pain is bound to. Tend and inspect choose the nearest suitable resident from the shared
 * neighbour snapshots, steering toward it until it is within touch range and acting only then.
 * Medicine comes through the replaceable MedicineNear and MedicineEaten hooks. Operator only posts
 * a tool event. Apply carries out a tool's effect from its code, and Fade slowly lowers the
 * painkiller dose count that Apply raises.
 */
using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Care actions an organism takes for itself or a neighbour (lick, tend,
    /// rest, vomit, inspect, eat medicine) and the operator's care tools.
    /// </summary>
    public static class BodyCare
    {
        /// <summary>
        /// Action codes accepted by Act; any other value falls through the switch and does nothing.
        /// </summary>
        public const int ACT_LICK = 11;
        public const int ACT_TEND = 12;
        public const int ACT_REST = 13;
        public const int ACT_VOMIT = 14;
        public const int ACT_INSPECT = 15;
        public const int ACT_MEDICINE = 16;
        /// <summary>
        /// Care amounts posted to Hurt for one lick and one tend.
        /// </summary>
        public const double LICK_CARE = 14;
        public const double TEND_CARE = 24;
        /// <summary>
        /// Distances in world units, compared squared: TOUCH_U 2.6 gives 6.76, the range within
        /// which tend and inspect act rather than steer, and SEE_U 12 gives 144, the range beyond
        /// which Tend ignores wounded residents.
        /// </summary>
        public const double TOUCH_U = 2.6;
        public const double SEE_U = 12;
        /// <summary>
        /// Bond amount passed to World2DKin.Bump each time a neighbour is tended.
        /// </summary>
        public const double TEND_BOND = 0.6;
        public const double MEDICINE_DOSE = 40;
        /// <summary>
        /// Tool codes for Apply; Operator ignores codes outside 0 to N_TOOLS - 1.
        /// </summary>
        public const int TOOL_TOUCH = 0;
        public const int TOOL_BANDAGE = 1;
        public const int TOOL_SPLINT = 2;
        public const int TOOL_WARM = 3;
        public const int TOOL_PAINKILLER = 4;
        public const int TOOL_PURGE = 5;
        public const int N_TOOLS = 6;
        /// <summary>
        /// Each painkiller adds 60 to its chemical and one to Doses, and doses above SAFE_DOSES do
        /// OVERDOSE_HARM per excess dose. For example, a third dose with nothing faded gives 12 *
        /// (3 - 2) = 12 harm, while a dose taken after Doses has faded to 1.5 gives 12 * 0.5 = 6.
        /// </summary>
        public const double PAINKILLER_DOSE = 60;
        public const double SAFE_DOSES = 2;
        public const double OVERDOSE_HARM = 12;
        public const double DOSE_FADE = 0.0015;
        /// <summary>
        /// Bio-clock ticks the warm wrap adds beyond the current time.
        /// </summary>
        public const int WARM_TICKS = 600;

        /// <summary>
        /// Event kinds passed to Hurt.Post for each kind of care.
        /// </summary>
        private const int POST_TEND = 14, POST_TOOL = 15, POST_LICK = 16, POST_MEDICINE = 17;
        /// <summary>
        /// Wounds with a stage below STAGE_HEALED count as unhealed; KIND_FRACTURE selects the
        /// wounds a splint affects.
        /// </summary>
        private const int STAGE_HEALED = 4, KIND_FRACTURE = 4;
        /// <summary>
        /// Upper bound, exclusive, on an item index accepted from MedicineNear.
        /// </summary>
        private const int ITEM_LIMIT = 512;
        /// <summary>
        /// Chemical slots raised by tending, inspecting, the healing touch and the painkiller.
        /// </summary>
        private const int TEND_CHEM = 13, INSPECT_CHEM = 14, TOUCH_CHEM = 26, PAINKILLER_CHEM = 56;
        private const double SPLINT_SET = 0.6;
        /// <summary>
        /// Squared search radius for Inspect: 576 is 24 units squared.
        /// </summary>
        private const double INSPECT_RANGE2 = 576;

        /// <summary>
        /// Listed in the same order as ACT_LICK through ACT_MEDICINE.
        /// </summary>
        public static readonly string[] ACT_NAMES = new[] { "lick", "tend a wound", "rest to heal", "vomit", "inspect", "eat medicine" };
        /// <summary>
        /// Replaceable hooks; Act copies each into a local and skips the step when it is null.
        /// </summary>
        public static Func<Sim, int> MedicineNear = WildWeb.MedicineNear;
        public static Action<Sim, int> MedicineEaten = WildWeb.MedicineEaten;
        /// <summary>
        /// Listed in the same order as tool codes 0 to 5.
        /// </summary>
        public static readonly string[] TOOL_NAMES = new[] { "healing touch", "bandage", "splint", "warm wrap", "painkiller", "purge" };

        /// <summary>
        /// Performs one action for the organism, with sp passed on to steering; a call may only
        /// move the organism a step toward its target.
        /// </summary>
        internal static void Act(Sim sim, int action, double sp)
        {
            HurtLife hurt = Hurt.Of(sim);
            // Without hurt state no action runs, not even rest or vomit.
            if (hurt == null)
            {
                return;
            }
            switch (action)
            {
                case ACT_LICK:
                    // Licking does nothing unless at least one wound is still unhealed.
                    if (HasWound(hurt))
                    {
                        int region, kind;
                        string channel;
                        // Part is -1 when pain has no current binding or when the bound region
                        // holds no unhealed wound.
                        int part = BodyPain.Binding(sim, out region, out kind, out channel) ? PartIn(hurt, region) : -1;
                        Hurt.Post(sim, POST_LICK, part, LICK_CARE, 0, sim.GenomeSeed);
                    }
                    break;
                case ACT_TEND:
                    Tend(sim, sp);
                    break;
                case ACT_REST:
                    // Records the bio-clock time the rest began.
                    hurt.RestT = sim.Clocks.Bio;
                    BiochemStep.FireStim(sim, 6, 4.5, 0);
                    break;
                case ACT_VOMIT:
                    // Heave is raised to at least 192 and is never lowered here.
                    hurt.Heave = Math.Max(hurt.Heave, 192.0);
                    break;
                case ACT_INSPECT:
                    Inspect(sim, sp);
                    break;
                case ACT_MEDICINE:
                    {
                        Func<Sim, int> near = MedicineNear;
                        if (near != null)
                        {
                            int item = near(sim);
                            // A negative index means no medicine is near; the item is posted and
                            // then reported as eaten.
                            if (item >= 0 && item < ITEM_LIMIT)
                            {
                                Hurt.Post(sim, POST_MEDICINE, -2, MEDICINE_DOSE, item, "a plant");
                                Action<Sim, int> eaten = MedicineEaten;
                                if (eaten != null)
                                {
                                    eaten(sim, item);
                                }
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// True when any wound is unhealed; an empty wound list gives false.
        /// </summary>
        private static bool HasWound(HurtLife h)
        {
            for (int i = 0; i < h.Wounds.Count; i++)
            {
                if (h.Wounds[i].Stage < STAGE_HEALED)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The part of the largest unhealed wound in a region, -1 none.</summary>
        private static int PartIn(HurtLife h, int region)
        {
            // The strict comparison keeps the first of equal-sized wounds, and starting at -1 lets
            // a wound of size 0 still be picked.
            int part = -1;
            double biggest = -1;
            for (int i = 0; i < h.Wounds.Count; i++)
            {
                Wound w = h.Wounds[i];
                if (w.Stage < STAGE_HEALED && BodyPart.RegionOf(w.Part) == region && w.Size > biggest)
                {
                    biggest = w.Size;
                    part = w.Part;
                }
            }
            return part;
        }

        /// <summary>
        /// Finds the nearest living, wounded resident other than itself within SEE_U, then either
        /// steers toward it or, once within touch range, faces it and posts care.
        /// </summary>
        private static void Tend(Sim sim, double sp)
        {
            World world = sim.World;
            ValeShared shared = world != null ? world.Shared : null;
            // Works only in a 2-D world that has shared neighbour state.
            if (shared == null || world.Dim != 2)
            {
                return;
            }
            int best = -1;
            double bestD2 = SEE_U * SEE_U;
            // Bounded by both lists, so residents without a snapshot slot are never considered.
            for (int i = 0; i < shared.Residents.Count && i < shared.Snap.Length; i++)
            {
                Sim other = shared.Residents[i];
                if (other == null || ReferenceEquals(other, sim) || !other.Alive)
                {
                    continue;
                }
                HurtLife hurt = Hurt.Of(other);
                if (hurt == null || !HasWound(hurt))
                {
                    continue;
                }
                NeighbourSnap snap = shared.Snap[i];
                if (snap == null)
                {
                    continue;
                }
                double dx = snap.X - world.X;
                double dy = snap.Y - world.Y;
                double d2 = dx * dx + dy * dy;
                // Only a resident strictly closer than 12 units can win, because bestD2 starts at
                // 144.
                if (d2 < bestD2)
                {
                    bestD2 = d2;
                    best = i;
                }
            }
            if (best < 0)
            {
                return;
            }
            Sim patient = shared.Residents[best];
            NeighbourSnap target = shared.Snap[best];
            // Out of touch range the call only steers and returns, so tending takes repeated
            // calls.
            if (bestD2 > TOUCH_U * TOUCH_U)
            {
                World2DStep.SteerToward(sim, world, target.X, target.Y, sp);
                return;
            }
            double hx, hy;
            // When Unit reports failure the heading is left unchanged.
            if (World2D.Unit(target.X - world.X, target.Y - world.Y, out hx, out hy))
            {
                world.Hx = hx;
                world.Hy = hy;
                world.Facing = hx >= 0 ? 1 : -1;
            }
            // Care goes to the patient's hurt state; the tender gains bond and 2 of TEND_CHEM,
            // capped at 255.
            Hurt.Post(patient, POST_TEND, -1, TEND_CARE, 0, sim.GenomeSeed);
            World2DKin.Bump(sim, patient.GenomeSeed, TEND_BOND);
            sim.Chem[TEND_CHEM] = (float)Js.Clamp255(sim.Chem[TEND_CHEM] + 2.0);
        }

        /// <summary>
        /// Chooses a dead resident before any wounded living one, otherwise the nearest wounded one
        /// within 24 units, then steers toward it or, within touch range, raises INSPECT_CHEM.
        /// </summary>
        private static void Inspect(Sim sim, double sp)
        {
            World world = sim.World;
            ValeShared shared = world != null ? world.Shared : null;
            if (shared == null || world.Dim != 2)
            {
                return;
            }
            int best = -1;
            double bestD2 = INSPECT_RANGE2;
            bool bestDead = false;
            for (int i = 0; i < shared.Residents.Count && i < shared.Snap.Length; i++)
            {
                Sim other = shared.Residents[i];
                if (other == null || ReferenceEquals(other, sim))
                {
                    continue;
                }
                NeighbourSnap snap = shared.Snap[i];
                if (snap == null)
                {
                    continue;
                }
                HurtLife hurt = Hurt.Of(other);
                bool dead = !other.Alive;
                bool wounded = hurt != null && HasWound(hurt);
                if (!dead && !wounded)
                {
                    continue;
                }
                // Once a dead resident is chosen, living ones are skipped.
                if (bestDead && !dead)
                {
                    continue;
                }
                double dx = snap.X - world.X;
                double dy = snap.Y - world.Y;
                double d2 = dx * dx + dy * dy;
                // The first dead resident replaces a living or empty best whatever its distance;
                // after that, a dead resident must be closer to replace it.
                if ((dead && !bestDead) || d2 < bestD2)
                {
                    bestD2 = d2;
                    best = i;
                    bestDead = dead;
                }
            }
            if (best < 0)
            {
                return;
            }
            NeighbourSnap target = shared.Snap[best];
            if (bestD2 > TOUCH_U * TOUCH_U)
            {
                World2DStep.SteerToward(sim, world, target.X, target.Y, sp);
                return;
            }
            // Inspecting a body adds 6 and a wounded one adds 2, capped at 255.
            sim.Chem[INSPECT_CHEM] = (float)Js.Clamp255((double)sim.Chem[INSPECT_CHEM] + (bestDead ? 6 : 2));
            if (bestDead)
            {
                BodyLife body = sim.Body;
                if (body != null)
                {
                    // Only inspected bodies are counted, and only when the inspector has a body.
                    body.Hurt.Inspected++;
                }
            }
        }

        /// <summary>The operator applies a care tool to the organism.</summary>
        public static void Operator(Sim sim, int tool)
        {
            // Posts a care event with amount 1 and the tool code, from the operator.
            if (tool >= 0 && tool < N_TOOLS)
            {
                Hurt.Post(sim, POST_TOOL, -1, 1.0, tool, "the operator");
            }
        }

        /// <summary>
        /// Applies one tool's effect to the organism; Cared goes up on every call, even for a code
        /// no case matches.
        /// </summary>
        internal static void Apply(Sim sim, HurtLife h, int tool, double amount)
        {
            float[] chem = sim.Chem;
            h.Cared++;
            switch (tool)
            {
                case TOOL_TOUCH:
                    // Each healing touch adds 30 mend, 20 endorphin and 10 of TOUCH_CHEM, each
                    // capped at 255.
                    chem[BodyChem.MEND] = (float)Js.Clamp255(chem[BodyChem.MEND] + 30.0);
                    chem[BodyChem.ENDORPHIN] = (float)Js.Clamp255(chem[BodyChem.ENDORPHIN] + 20.0);
                    chem[TOUCH_CHEM] = (float)Js.Clamp255(chem[TOUCH_CHEM] + 10.0);
                    break;
                case TOOL_BANDAGE:
                    for (int i = 0; i < h.Wounds.Count; i++)
                    {
                        Wound w = h.Wounds[i];
                        if (w.Stage < STAGE_HEALED)
                        {
                            // Every unhealed wound is clotted and has its infection lowered by 48,
                            // to no less than 0; a stage-0 wound moves to stage 1.
                            w.Clot = 1;
                            w.Infect = Math.Max(0, w.Infect - 48);
                            if (w.Stage == 0)
                            {
                                w.Stage = 1;
                            }
                        }
                    }
                    break;
                case TOOL_SPLINT:
                    for (int i = 0; i < h.Wounds.Count; i++)
                    {
                        Wound w = h.Wounds[i];
                        if (w.Kind == KIND_FRACTURE && w.Stage < STAGE_HEALED)
                        {
                            // Set is raised to at least 0.6, never lowered, and the fracture is no
                            // longer crooked.
                            w.Set = Math.Max(w.Set, SPLINT_SET);
                            w.Crooked = false;
                        }
                    }
                    break;
                case TOOL_WARM:
                    {
                        ImmuneLife immune = Immune.Of(sim);
                        if (immune != null)
                        {
                            // Warmth is extended to WARM_TICKS past now and is never shortened.
                            immune.WarmUntil = Math.Max(immune.WarmUntil, sim.Clocks.Bio + WARM_TICKS);
                        }
                        break;
                    }
                case TOOL_PAINKILLER:
                    chem[PAINKILLER_CHEM] = (float)Js.Clamp255(chem[PAINKILLER_CHEM] + PAINKILLER_DOSE);
                    h.Doses++;
                    if (h.Doses > SAFE_DOSES)
                    {
                        Hurt.Hit(sim, h, 4, 12, OVERDOSE_HARM * (h.Doses - SAFE_DOSES), "too much painkiller");
                    }
                    break;
                case TOOL_PURGE:
                    // WPurge is set to 255, its full level.
                    h.WPurge = 255;
                    break;
            }
        }

        /// <summary>
        /// Lowers the dose count by 0.0015 per call, to no less than 0; one full dose takes about
        /// 667 calls to fade.
        /// </summary>
        internal static void Fade(HurtLife h)
        {
            if (h.Doses > 0)
            {
                h.Doses = Math.Max(0, h.Doses - DOSE_FADE);
            }
        }
    }
}
