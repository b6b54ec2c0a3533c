namespace Buddies.Arena.Kit
{
    using System;
    using Buddies.Core.Pixels;
    using Buddies.Evolution.Pixels;

    /// <summary>Turns a chosen <see cref="Doctrine"/> into the battle it asks for.</summary>
    public static class DoctrinePlan
    {
        /// <summary>The move a choice leans on, or null when it leans on none.</summary>
        public static string PlanOf(Doctrine d)
        {
            if (d == null) { return null; }
            // Berserk always leans heavy, before any of the thresholds below are looked at.
            if (d.Key == "berserk") { return "heavy"; }
            // The thresholds are tried in order, so an Hp of at least 0.1 wins over a large En.
            if (d.Hp >= 0.1) { return "basic"; }
            if (d.En >= 18) { return "heavy"; }
            if (d.Hp > 0 && d.En > 0) { return "tactical"; }
            return null;
        }

        /// <summary>
        /// The passed entity with its plan pointed at what the choice emphasises — left
        /// alone when nothing is emphasised or the form declared none of it.
        /// </summary>
        public static Entity Copy(Entity e, Doctrine d)
        {
            string plan = PlanOf(d);
            // The input is returned unchanged, never copied, whenever there is nothing to alter,
            // so callers must not assume they hold a separate instance.
            if (e == null || e.Evo == null || plan == null || e.Evo.Prefer == plan) { return e; }
            Entity c = e.BattleCopy();
            // The strategy is copied before Prefer is set so the original entity's strategy is
            // never touched.
            c.Evo = CopyEvo(e.Evo);
            c.Evo.Prefer = plan;
            return c;
        }

        /// <summary>The same strategy with its own arrays — a value returned changes nothing.</summary>
        public static EvoWar CopyEvo(EvoWar a)
        {
            var b = new EvoWar
            {
                Passive = a.Passive, Boldness = a.Boldness, Prefer = a.Prefer,
                YieldBelow = a.YieldBelow, EnergyStart = a.EnergyStart,
            };
            // Copies only up to the shorter length, so if the sizes ever differ the extra slots
            // keep the new object's defaults.
            Array.Copy(a.Ai, b.Ai, Math.Min(a.Ai.Length, b.Ai.Length));
            Array.Copy(a.Labels, b.Labels, Math.Min(a.Labels.Length, b.Labels.Length));
            Array.Copy(a.Elements, b.Elements, Math.Min(a.Elements.Length, b.Elements.Length));
            Array.Copy(a.Raw, b.Raw, Math.Min(a.Raw.Length, b.Raw.Length));
            Array.Copy(a.Gen, b.Gen, Math.Min(a.Gen.Length, b.Gen.Length));
            Array.Copy(a.State, b.State, Math.Min(a.State.Length, b.State.Length));
            return b;
        }
    }
}
