/*
 * Exposure groups a kind, part, argument, amount and source string. HurtTune holds the tuning
 * numbers: ints for the two counts, a long for the purge log gap and doubles, written with a d
 * suffix where whole, for the rest.
 */
namespace Buddies.Evolution.Organism
{
    public struct Exposure
    {
        public int Kind;
        public int Part;
        public int Arg;
        public double Amount;
        /// <summary>
        /// By is a string and is null in a default Exposure.
        /// </summary>
        public string By;
    }

    public static class HurtTune
    {
        /// <summary>
        /// INBOX and MAX_WOUNDS are the only int constants here, and PURGE_LOG_GAP is the only
        /// long.
        /// </summary>
        public const int INBOX = 16;
        public const double PURGE_FULL = 32d;
        public const double RETCH_PAIN = 20d;
        public const long PURGE_LOG_GAP = 1800L;
        public const double PURGE_STUFFED = 0.9;
        public const int MAX_WOUNDS = 12;
        public const double DEPTH_PER_INJURY = 5d;
        public const double SIZE_PER_INJURY = 4d;
        public const double BLEED_MAX = 2d;
        public const double BURN_WEEP = 0.2;
        public const double CLOT_BASE = 0.02;
        public const double CLOT_FACTOR = 0.06;
        public const double CLOT_KM = 40d;
        public const double CLOT_LOCUS = 0.08;
        public const double CLOT_USE = 0.02;
        /// <summary>
        /// BLOOD_START 200 is above SHOCK_AT 110, which is above HEART_AT 70. From 200, a loss of
        /// 90 reaches the first of these values and a loss of 130 reaches the second.
        /// </summary>
        public const double BLOOD_START = 200d;
        public const double SHOCK_AT = 110d;
        public const double HEART_AT = 70d;
        public const double SHOCK_DAMAGE = 0.8;
        public const double BLOOD_MAKE = 0.3;
        public const double BLOOD_AMINO = 0.5;
        public const double INFECT_GROW = 0.015;
        public const double INFECT_DIRT = 0.04;
        public const double INFECT_CLEAR = 0.03;
        public const double CLEANSE_LOCUS = 0.1;
        public const double SEPSIS_AT = 150d;
        public const double SEPSIS_DAMAGE = 0.25;
        public const double KNIT_BASE = 0.04;
        public const double KNIT_MEND = 0.25;
        public const double KNIT_KM = 30d;
        public const double KNIT_LOCUS = 0.2;
        public const double KNIT_SLEEP = 3d;
        public const double MEND_USE = 0.02;
        public const double ORGAN_HARM = 0.12;
        public const double SET_RATE = 0.0006;
        public const double SET_SPLINT = 3d;
        public const double CROOKED_USE = 0.015;
        public const double SPRAIN_HEAL = 0.06;
        public const double SPRAIN_REST = 4d;
        public const double THERM_LINE = 14d;
        public const double THERM_HARM = 0.02;
        /// <summary>
        /// DROWN_IN 6 is below DROWN_OUT 10, leaving a band of 4 between them.
        /// </summary>
        public const double DROWN_IN = 6d;
        public const double DROWN_OUT = 10d;
        public const double DROWN_HARM = 0.05;
        public const double FALL_LINE = 0.06;
        public const double FALL_FORCE = 600d;
        public const double FALL_BALANCE = 0.75;
        public const double TOX_READ = 0.0015;
        public const double BITE_GERMS = 0.1;
    }
}
