namespace Buddies.Evolution.Pixels
{
    /// <summary>
    /// Enum values follow declaration order, so reordering members changes any stored numbers.
    /// </summary>
    public enum BattleRules
    {
        Legacy,
        Buddies,
        Arena,
        Arena29,
        Evo,
        // The recorded-rules names the arena's replays use (27, 29 and 46).
        Deferred = Arena,
        V2 = Arena29,
        Mastery = Evo,
        // The arena's names (005): Glitch is the rules a match plays when none are given (the
        // engine's own default), Colosseum the arena's (passives on, as its bench and recorded
        // rules 27). SpeciesParity and VisionParity are the new fights: both must read evolved
        // sheets (SaveSheets keeps Evo sheets from SpeciesParity on, and online fights play
        // VisionParity), so both are Evo. HeroBattleV016 is where an evolved passive overrides
        // the seed's (Passives.Of), also Evo.
        Glitch = Legacy,
        Colosseum = Arena,
        SpeciesParity = Evo,
        VisionParity = Evo,
        HeroBattleV016 = Evo,
    }

    public struct DamageResult
    {
        public int Damage;
        public bool IsCrit;
        public bool IsMiss;
        public string Affinity;
    }

    public static class PassiveKind
    {
        /// <summary>
        /// Lowercase string keys compared by exact text, so a change of case makes a different
        /// kind.
        /// </summary>
        public const string Regen = "regen";
        public const string Overclock = "overclock";
        public const string Thorns = "thorns";
        public const string Lifesteal = "lifesteal";
        public const string Bulwark = "bulwark";
        public const string Laststand = "laststand";
    }

    public static class StatusKind
    {
        /// <summary>
        /// Status keys are lowercase strings with underscores.
        /// </summary>
        public const string Burn = "burn";
        public const string Freeze = "freeze";
        public const string Poison = "poison";
        public const string Stun = "stun";
        public const string Shock = "shock";
        public const string VoidDrain = "void_drain";
        public const string AtkUp = "atk_up";
        public const string DefDown = "def_down";
        public const string Jam = "jam";
    }
}
