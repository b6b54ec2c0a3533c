/*
 * Numbers each cause of damage from 0 to 14, and NAMES gives each cause a readable name indexed by
 * the same id.
 */
namespace Buddies.Evolution.Organism
{
    public static class DMG
    {
        public const int STARVATION = 0;
        public const int THIRST = 1;
        public const int TOXIN = 2;
        public const int STRAIN = 3;
        public const int OLD_AGE = 4;
        public const int WOUNDS = 5;
        public const int HARM = 6;
        /// <summary>
        /// COUNT_E2 shares its value, 7, with FALL, which is the number of ids before FALL.
        /// </summary>
        public const int FALL = 7, COUNT_E2 = 7;
        public const int BURNS = 8;
        public const int COLD = 9;
        public const int HEAT = 10;
        public const int WATER = 11;
        public const int POISON = 12;
        public const int VENOM = 13;
        public const int INFECTION = 14;
        public const int COUNT = 15;
        /// <summary>
        /// Has COUNT (15) entries, so every id from 0 to 14 has a name.
        /// </summary>
        public static readonly string[] NAMES = new string[]{
      "starvation", "thirst", "toxin", "strain", "old age", "wounds", "harm",
      "a fall", "burns", "cold", "heat", "water", "poison", "venom", "infection",
    };
}
}
