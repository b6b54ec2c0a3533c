using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// A buddy's own life in the wilds: the caches it remembers, how it has learned to garden,
    /// what clings to its coat, the act it is doing, its cooldowns, what it knows, its keepsakes
    /// and its counters. WildsJson writes it on the life disc; a fresh record is left off.
    /// </summary>
    public sealed class WildsLife
    {
        public readonly List<int> CacheIds = new List<int>();
        /// <summary>The gardening lesson, 0..255; 120 or more is a gardener.</summary>
        public int Garden;
        // What clings to the coat, 0..255 each.
        public int Wet, Pollen, Mud, Snow;
        /// <summary>The seed kind of a burr caught in the fur; -1 for none.</summary>
        public int Burr = -1;
        /// <summary>The 32-grid cell it last stood in; -1 before the first placement.</summary>
        public int Cell = -1;

        // The act: what, on which critter slot or thing, since and until which round, where.
        public int Act;
        public int ActS = -1, ActI = -1;
        public long ActRound = -1, ActEnd = -1;
        public double ActX, ActY;

        public long ChaseCool = -1, BuryCool = -1, KeepRound = -1;
        /// <summary>The weather spells it last sheltered and huddled in.</summary>
        public long ShelterSpell = -1, HuddleSpell = -1;
        public bool BuryFaked;
        public long SplashCool = -1;
        // The bury spot and the progress watchdog (tenths of a unit).
        public double BuryX, BuryY;
        public int BuryBest = -1;
        public long BuryGoSince = -1;

        /// <summary>One bit per critter species and per flora family it knows.</summary>
        public int KnownSpecies, KnownFlora;
        /// <summary>Its companion's species; -1 for none.</summary>
        public int CompanionS = -1;

        /// <summary>At most 12, the oldest first.</summary>
        public readonly List<Keepsake> Keepsakes = new List<Keepsake>();

        public int Buried, Dug, Forgot, Faked, Raided, Shared, SproutsSeen, Planted,
            Chases, Pounces, Studies, Catches, Splashes, Sheltered, Huddles, Shakes, Finds, Gifts;
        /// <summary>WildsFirst bits, each milestone logged once a life.</summary>
        public int Firsts;

        /// <summary>What the wild web remembers of this life; null until it first does.</summary>
        public WebLife Web;

        /// <summary>
        /// A record counts as untouched only when every counter is zero, every -1 sentinel is
        /// still -1, nothing is remembered, kept or clinging, and the web has no record; a new
        /// field needs a check here too.
        /// </summary>
        public bool IsDefault()
        {
            return CacheIds.Count == 0 && Keepsakes.Count == 0 && Web == null
                && Garden == 0 && Wet == 0 && Pollen == 0 && Mud == 0 && Snow == 0 && Burr == -1 && Cell == -1
                && Act == 0 && ActS == -1 && ActI == -1 && ActRound == -1 && ActEnd == -1 && ActX == 0 && ActY == 0
                && ChaseCool == -1 && BuryCool == -1 && KeepRound == -1 && ShelterSpell == -1 && HuddleSpell == -1
                && !BuryFaked && SplashCool == -1 && BuryX == 0 && BuryY == 0 && BuryBest == -1 && BuryGoSince == -1
                && KnownSpecies == 0 && KnownFlora == 0 && CompanionS == -1
                && Buried == 0 && Dug == 0 && Forgot == 0 && Faked == 0 && Raided == 0 && Shared == 0
                && SproutsSeen == 0 && Planted == 0 && Chases == 0 && Pounces == 0 && Studies == 0 && Catches == 0
                && Splashes == 0 && Sheltered == 0 && Huddles == 0 && Shakes == 0 && Finds == 0 && Gifts == 0
                && Firsts == 0;
        }
    }
}
