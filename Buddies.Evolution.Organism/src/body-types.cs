/*
 * Fixes the integer ids for the body's 17 organs and 15 damage sources, each with a matching name
 * table, collects the body's tuning numbers, and declares plain data classes for one creature's
 * life record and its readouts. Organ ids index ORG.NAMES. ORG.Name resolves an id through that
 * table first, then through BodyOrgans.Name, and finally falls back to the number itself.
 * ORG.FailureName builds on Name, and ORG.IsVital marks which ids are vital. The BodyTune per-tick
 * factors are computed once, at type initialization, from their time constants, while BodyLife and
 * the row classes only hold state and carry no logic.
 */
using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The organ indices and their display names.
    /// </summary>
    public static class ORG
    {
        public const int BRAIN = 0;
        public const int CELLS = 1;
        public const int COMPILE = 2;
        public const int GUT = 3;
        public const int LIVER = 4;
        public const int HEART = 5;
        public const int LUNGS = 6;
        public const int KIDNEYS = 7;
        public const int MUSCLE = 8;
        public const int FAT = 9;
        public const int IMMUNE = 10;
        public const int SKIN = 11;
        public const int BONES = 12;
        public const int LINK_GLANDS = 13;
        public const int ADRENALS = 14;
        public const int PITUITARY = 15;
        public const int SENSES = 16;
        public const int COUNT = 17; // Organs are indexed 0..COUNT-1.
        /// <summary>
        /// Entries follow the constants above in order, 17 names for 17 ids, so NAMES[LUNGS] is
        /// "lungs". Adding an organ means appending a constant and a name here and raising COUNT,
        /// all together.
        /// </summary>
        public static readonly string[] NAMES = { "brain", "cells", "compile organ", "gut", "liver",
                             "heart", "lungs", "kidneys", "muscle", "fat",
                             "immune", "skin", "bones", "link glands",
                             "adrenals", "pituitary", "senses" };

        // The name of an organ: its own name, else an inherited organ's name,
        // else the number written out.
        public static string Name(int id)
        {
            // The range check keeps negative or too-large ids from indexing the array. Such ids
            // fall through, so id 40 becomes "organ " followed by JsNum.IntStr(40) if
            // BodyOrgans.Name also has nothing for it.
            if (id >= 0 && id < NAMES.Length) return NAMES[id];
            // A null result means BodyOrgans has no name for this id, and the numeric fallback
            // below is used instead.
            var inherited = BodyOrgans.Name(id);
            if (inherited != null) return inherited;
            return "organ " + JsNum.IntStr(id);
        }

        // Whether an organ's failure kills.
        public static bool IsVital(int id)
        {
            // From this table only brain (0), heart (5) and lungs (6) are vital. Any other id is
            // vital only if it equals 22, which lies beyond ORG.COUNT.
            switch (id)
            {
                case BRAIN: return true;
                case HEART: return true;
                case LUNGS: return true;
                default: return id == 22;
            }
        }

        // The name used for an organ's failure.
        public static string FailureName(int id)
        {
            switch (id)
            {
                // Lungs get the singular "lung". Every other id reuses Name, so ids beyond the
                // table also get the inherited or numeric name.
                case LUNGS: return "lung";
                default: return Name(id);
            }
        }
    }

    /// <summary>
    /// The damage sources and their display names.
    /// </summary>
    public static class DMG
    {
        public const int STARVATION = 0;
        public const int THIRST = 1;
        public const int TOXIN = 2;
        public const int STRAIN = 3;
        public const int OLD_AGE = 4;
        public const int WOUNDS = 5;
        public const int HARM = 6;
        public const int FALL = 7;
        public const int BURNS = 8;
        public const int COLD = 9;
        public const int HEAT = 10;
        public const int WATER = 11;
        public const int POISON = 12;
        public const int VENOM = 13;
        public const int INFECTION = 14;
        public const int COUNT = 15;
        public const int COUNT_E2 = 7;
        /// <summary>
        /// Fifteen names matching DMG.COUNT, indexed by the constants above, so NAMES[FALL] reads
        /// "a fall" and NAMES[OLD_AGE] reads "old age".
        /// </summary>
        public static readonly string[] NAMES = { "starvation", "thirst", "toxin", "strain",
                               "old age", "wounds", "harm", "a fall", "burns",
                               "cold", "heat", "water", "poison", "venom",
                               "infection" };
    }

    // The body's tuning numbers.
    public static class BodyTune
    {
        public const double ATP_COST_BODY = 0.025;

        public const double GENE_UPKEEP = 0.0001;

        public const double REPAIR_AMINO = 0.02;

        public const double REPAIR_NO_AMINO = 0.25;

        public const double SCAR = 0.1;

        public const double HARM_GAIN = 2.0;

        public const int COMPILE_CLOCK_X = 4;

        public const int INIT_AMINO = 60;

        public const int INIT_MUSCLE = 60;

        public const int INIT_FAT = 60;

        public const int INIT_WATER = 200;

        public const int INIT_GLYCOGEN = 200;

        public const double MUSCLE_NORM = 128.0;

        public const int RESP_ATP = 2;

        public const double SWEAT_COST = 0.0375;

        public const double WATER_SEEK_U = 30.0;

        public const double DRINK_AT_U = 1.6;

        public const double DRAUGHT = 12.0;

        public const int WATER_SEEK_TICKS = 9;

        public const int DRINK_EVERY = 4;

        public const int F_LOWGLU = 96;

        public const int F_STARVE = 97;

        public const int F_FAST = 98;

        public const int F_RICH = 99;

        public const int F_AMINO = 100;

        public const int F_FULL = 101;

        public const int F_MFULL = 102;

        public const double GUT_CAPACITY = 200.0;

        public const double WATER_FULL = 255d;

        public const double SMELL_WATER_U = 90.0;

        public const double KNOWN_SIG = 180.0;

        public const int MEM_GIVE_UP = 150;

        public const double URGENT = 180.0;

        public const double URGENT_GAIN = 2.0;

        public const double SIZE_BORN = 0.5;

        public const double GROW_K = 3.8;

        public const double GROW_AMINO = 300.0;

        public const double GROW_NO_AMINO = 0.25;

        public const bool KLEIBER_FROM_SIZE = false;

        public const double CORT_TAU = 2000.0;

        public const double HORM_TAU = 5000.0;

        public const double HORM_LO = 30.0;

        public const double HORM_HI = 140.0;

        public const double HORM_GAIN = 0.02;

        public const double RESERVE_START = 128.0;

        public const double FED_EASY = 60.0;

        public const double WARM_SPAN = 24.0;

        public const double TEND_EASY = 60.0;

        /// <summary>
        /// Bounds on a per-unit-time aging rate.
        /// </summary>
        public const double AGE_RATE_MIN = 0.5;

        /// <summary>
        /// Bounds on a per-unit-time aging rate.
        /// </summary>
        public const double AGE_RATE_MAX = 2.0;

        public const double FRAIL_FROM = 0.55;

        public const double FRAIL_K = 4.0;

        public const double ACCOUNT_TAU = 500.0;

        // Per-tick decay factors, precomputed once.
        public static readonly double ACCOUNT_KEEP = Math.Exp(-1.0 / ACCOUNT_TAU);

        /// <summary>
        /// One entry per organ, 17 in all, matching ORG.COUNT and indexed by the ORG ids. The BRAIN
        /// slot holds 8 and the COMPILE slot holds 0.
        /// </summary>
        public static readonly int[] CLOCK = { 8, 2, 0, 2, 2, 3, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1 };

        /// <summary>
        /// 1 - exp(-1/2000) is about 0.0005, close to 1/CORT_TAU. Unlike its neighbours it is a
        /// rate, the complement of a keep factor.
        /// </summary>
        public static readonly double CORT_RATE = 1.0 - Math.Exp(-1.0 / CORT_TAU);

        /// <summary>
        /// exp(-1/5000) is about 0.9998, so 5000 multiplications scale a value by about 0.368.
        /// </summary>
        public static readonly double HORM_KEEP = Math.Exp(-1.0 / HORM_TAU);
    }

    /// <summary>
    /// A body's per-creature life record: organs, damage, stores, drinking and
    /// water memory, aging, growth and hormones.
    /// </summary>
    public sealed class BodyLife
    {
        public ulong DeadLogged;
        public double[] LT = new double[64]; // per-damage-source totals
        public double[] Dmg = new double[960];
        public int GeneCount;

        public double Eaten;
        public float[] Eff = new float[64];
        public float[] Paid = new float[64];
        public int Drinks;
        public bool DidDrink;
        public long LastDrink = -1000000;
        public int Refused;
        public double Waste;
        /// <summary>
        /// Sized from Body.WASTE_CHEMS.Length when each record is built, giving one slot per entry
        /// of that array.
        /// </summary>
        public double[] WasteBy = new double[Body.WASTE_CHEMS.Length];
        public double MemBest = 1e+09;
        public int MemStall;
        public double MemX;
        public double MemY;

        public int[] DrinksBy = new int[4];
        public int RefusedDrinks;
        public bool MemOk;
        public int TripMode;
        public double TripX;
        public double TripY;
        public double TripDist;
        public bool SmellOk;
        public bool WaterOk;
        public double WaterX;
        public double WaterY;
        public long WaterT = -1; // -1 = never saw water
        /// <summary>
        /// VoteTot and VoteRef have no initializer, so they stay null until assigned, and readers
        /// must allow for null.
        /// </summary>
        public double[] VoteTot;
        public double[] VoteRef;
        public ulong HoldMask;

        /// <summary>
        /// Reserve starts at RESERVE_START (128) and Size at SIZE_BORN (0.5). AgeRate and the
        /// F-prefixed factors all start at 1.0.
        /// </summary>
        public double Reserve = BodyTune.RESERVE_START;
        public int RateClamps;
        public double BioAge;
        public double AgeRate = 1.0;
        public double Size = BodyTune.SIZE_BORN;
        public double FPace = 1.0;
        public double FStress = 1.0;
        public double FReserve = 1.0;
        public double FMaint = 1.0;
        public double CortAvg = 0.0;
        public double FHorm = 1.0;
        public double Hormesis = 0.0;
        public double Absorbed = 0.0;
        public int ReserveN;
        /// <summary>
        /// Carry is also null until assigned. Being internal, it is visible only inside this
        /// assembly.
        /// </summary>
        internal double[] Carry;
        /// <summary>
        /// Each BodyLife creates its own ImmuneLife and HurtLife, so no two records share these
        /// sub-records.
        /// </summary>
        public ImmuneLife Immune = new ImmuneLife();
        public HurtLife Hurt = new HurtLife();
    }

    /// <summary>
    /// Age report for one body.
    /// </summary>
    public sealed class AgeReport
    {
        /// <summary>
        /// Bio is a whole-number long, kept separate from the fractional BioAge beside it.
        /// </summary>
        public long Bio;
        public double BioAge;
        public double AgeRate;
        public double Pace;
        public double Stress;
        public double Reserve;
        public double Hormesis;
        public int Lifespan;
        public double LifeFrac;
        public double BioFrac;
        public double ReserveLevel;
        public double Maintenance;
        public double CortisolAvg;
        public double HormesisLevel;
        public double Size;
        public bool Frail;
        public int RateClamps;
    }

    /// <summary>
    /// A body chemical, its display name and its level.
    /// </summary>
    public sealed class ChemRow
    {
        public int Chem;
        public string Name;
        public double V;
    }

    /// <summary>
    /// One organ's readout.
    /// </summary>
    public sealed class OrganRow
    {
        public int Id;
        public string Name;
        public bool Vital;  // whether an organ's failure kills
        public double Stl;
        public double Ltl;
        public double Eff;
        public double PaidPct;
        public bool Present;
        public bool Active;
        public bool Dead;
        public string TopSource; // which damage is hurting it most
        public double TopDamage;
    }
}
