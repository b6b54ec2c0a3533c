/*
 * Holds process-wide switches that choose, for each body-part kind, between a projected and a
 * sculpted look, plus a printable or projected drawing way, and picks evolution plans by seed. The
 * switches start from command-line flags read once in the static constructor and change through
 * Set, SetAll and SetWay. Each of these bumps Key or WayKey only when a value actually changes, so
 * readers can compare counters to detect updates. Projected falls back to the projected look
 * whenever EvoPartsKit lacks the sculpted parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Buddies.Core;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;

namespace Buddies.Evolution.View.Form
{
    public static class EvoFormLook
    {
        /// <summary>
        /// PART_FOR and _projected are indexed in step with this array.
        /// </summary>
        public static readonly string[] KINDS =
            { "wing", "fin", "legs", "segment", "shell", "carapace", "crystal", "trunk", "claw", "mandible", "spine", "tailclub", "pseudopod" };

        private static readonly bool[] _projected = new bool[KINDS.Length];
        public static bool AllProjected;
        private static int _key;
        public static bool Printable;
        private static int _wayKey;
        /// <summary>
        /// Sculpted part name for each KINDS index. Wing, legs and segment are empty because
        /// SculptedAvailable handles them before indexing.
        /// </summary>
        private static readonly string[] PART_FOR = { "", "fin", "", "", "shell_plate", "carapace_cap", "crystal_cluster", "trunk_ring", "claw", "mandible", "spine", "tail_club", "pseudopod" };

        public static readonly Dictionary<string, EvoPlan> Overrides = new Dictionary<string, EvoPlan>();

        public static int Key => _key;

        /// <summary>
        /// Field initialisers run first, so _projected already exists when Set is called here;
        /// startup flags also bump _key. Any failure while reading the arguments is swallowed.
        /// </summary>
        static EvoFormLook()
        {
            try
            {
                foreach (var a in Environment.GetCommandLineArgs())
                {
                    if (a.StartsWith("-evo-form-way=")) Printable = a.EndsWith("printable");
                    else if (a.StartsWith("-evo-form-look=")) AllProjected = a.EndsWith("projected");
                    else if (a.StartsWith("-evo-form-look-"))
                    {
                        int eq = a.IndexOf('=');
                        // For example, -evo-form-look-fin=projected makes fin projected, and any
                        // other value makes it sculpted; unknown kinds are ignored by Set.
                        if (eq >= 0) Set(a.Substring("-evo-form-look-".Length, eq - "-evo-form-look-".Length), a.Substring(eq + 1) == "projected");
                    }
                }
            }
            catch { }
        }

        public static int WayKey => _wayKey;
        public static string WayName => Printable ? "printable" : "projected";
        public static string WayKnob => "evo.form.way";

        public static void SetWay(bool printable)
        {
            if (Printable != printable) { Printable = printable; _wayKey++; }
        }

        public static string Knob(string kind) => "evo.form.look." + kind;
        private static int IndexOf(string kind) => Array.IndexOf(KINDS, kind);

        public static void Set(string kind, bool projected)
        {
            int i = IndexOf(kind);
            if (i >= 0 && _projected[i] != projected) { _projected[i] = projected; _key++; }
        }

        public static void SetAll(bool projected)
        {
            if (AllProjected != projected) { AllProjected = projected; _key++; }
        }

        public static bool Projected(string kind)
        {
            int i = IndexOf(kind);
            if (i < 0) return true;
            // Unknown kinds are always projected. Known kinds are projected when the global switch
            // is on, when no sculpted parts exist for them, or when their own flag is set.
            return AllProjected || !SculptedAvailable(kind) || _projected[i];
        }

        public static bool SculptedAvailable(string kind)
        {
            int i = IndexOf(kind);
            if (i < 0) return false;
            if (kind == "legs" || kind == "segment") return true;
            var kit = EvoPartsKit.Current;
            if (kit == null || !kit.Ok) return false;
            // A wing needs both of its sculpted parts present.
            if (kind == "wing") return kit.Has("wing_membrane") && kit.Has("wing_fluff");
            return kit.Has(PART_FOR[i]);
        }

        public static string Summary()
        {
            var sb = new StringBuilder(160);
            // Produces pairs such as "wing=P fin=S", separated by single spaces.
            for (int i = 0; i < KINDS.Length; i++) sb.Append(i > 0 ? " " : "").Append(KINDS[i]).Append('=').Append(Projected(KINDS[i]) ? 'P' : 'S');
            return sb.ToString();
        }

        public static EvoPlan PlanFor(string seed, TraitTree T)
        {
            // Overrides keyed by seed take priority; a null seed skips the override lookup.
            if (seed != null && Overrides.TryGetValue(seed, out EvoPlan o)) return o;
            return EvoPlan.FromTemplate(FormOfSeed(seed), T);
        }

        public static int FormOfSeed(string seed)
        {
            try {
                var sim = Entity.GenerateComplexEntity(seed);
                // Index of the generated entity's form factor in the table; a factor not found
                // there, or any exception, gives form 0.
                int i = Array.IndexOf(Tables.FORM_FACTORS_GEN2, sim.FormFactor);
                return i < 0 ? 0 : i;
            } catch { return 0; }
        }
    }
}
