/*
 * Wild-life data: CritterState codes, view and record structs for animals and genes, WildTune's
 * caps and rates, and WildsFirst single-bit flags. WildRec keeps parent ids, a generation and a
 * uint hash alongside its BIRTH and DEATH codes.
 */
namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// These are consecutive codes 0 to 4, not bits.
    /// </summary>
    public static class CritterState
    {
        public const int WILD = 0;
        public const int PERCHED = 1;
        public const int COMPANION = 2;
        public const int FLEEING = 3;
        public const int HELD = 4;
    }

    public struct WildAnimalView
    {
        public int Id;
        public int Kind;
        public int Class;
        public int Mode;
        public int Hp;
        public double X;
        public double Y;
        public bool Sick;
    }

    /// <summary>
    /// Byte fields cap Locus, Value and Chrom at 0–255. Off is a separate bool.
    /// </summary>
    public struct WildGene
    {
        public byte Locus;
        public byte Value;
        public byte Chrom;
        public bool Off;
    }

    public struct WildRec
    {
        public long Tick;
        public int Kind;
        public int Id;
        public int Mother;
        public int Father;
        public int Gen;
        public int Ev;
        public int Cause;
        public int Muts;
        public uint Hash;
        /// <summary>
        /// Const members belong to the type, so BIRTH and DEATH take no space in each WildRec.
        /// </summary>
        public const int BIRTH = 0;
        public const int DEATH = 1;
    }

    public static class WildTune
    {
        public const int ANIMAL_TICKS = 3;
        /// <summary>
        /// The caps are 96 critters, 16 predators and 32 decomposers. BUDDY_PREY is also 96.
        /// </summary>
        public const int MAX_CRITTERS = 96;
        public const int MAX_PREDATORS = 16;
        public const int MAX_DECOMP = 32;
        public const int SOIL_UNIT = 4;
        public const int LEDGER_ECO = 7;
        public const int LOG_N = 512;
        public const int EPOCH_ECO = 1200;
        public const int EPOCHS = 16;
        public const int STAGE_N = 2;
        /// <summary>
        /// Several values come in pairs, a base ending in 0 and an _X partner. For example,
        /// LIFE_PLANT0 900 pairs with LIFE_PLANT_X 24, and E_MAX0 256 pairs with E_MAX_X 8.
        /// </summary>
        public const int PLANT_E0 = 40;
        public const int FRUIT_N0 = 1;
        public const int FRUIT_E0 = 8;
        public const int LIFE_PLANT0 = 900;
        public const int LIFE_PLANT_X = 24;
        public const int LIFE_ANIMAL0 = 400;
        public const int LIFE_ANIMAL_X = 16;
        public const int E_MAX0 = 256;
        public const int E_MAX_X = 8;
        public const int N_BODY0 = 2;
        /// <summary>
        /// SIGHT0 and the _U distances are doubles. The rest of WildTune is int.
        /// </summary>
        public const double SIGHT0 = 4d;
        public const double REACH_U = 0.9;
        public const double MATE_U = 3d;
        public const double ALARM_U = 14d;
        public const double MOB_U = 3.5;
        public const double HIDE_U = 1.5;
        public const int BUDDY_PREY = 96;
        public const int MOB_N = 3;
        public const int MOBBED_ECO = 120;
        public const int DECOMP_E = 3;
        public const int SLOW_DECAY = 24;
    }

    public struct WildsActView
    {
        public int Act;
        public int S;
        public int I;
        public long ActRound;
        public long ActEnd;
        public double X;
        public double Y;
        /// <summary>
        /// Wet, Pollen, Mud and Snow are floats, while the position is double.
        /// </summary>
        public float Wet;
        public float Pollen;
        public float Mud;
        public float Snow;
        public bool Owned;
    }

    /// <summary>
    /// There are sixteen flags on bits 0 to 15 (1 to 32768), so any set fits in 16 bits. A value of
    /// 2050 means SPROUT_SEEN and FIND.
    /// </summary>
    public static class WildsFirst
    {
        public const int BURY = 1;
        public const int SPROUT_SEEN = 2;
        public const int CHASE = 4;
        public const int RAIN = 8;
        public const int SNOW = 16;
        public const int FIREFLY = 32;
        public const int SPLASH = 64;
        public const int PLANTED = 128;
        public const int COMPANION = 256;
        public const int KEEPSAKE = 512;
        public const int HUDDLE = 1024;
        public const int FIND = 2048;
        public const int DISCOVERY = 4096;
        public const int PERCH = 8192;
        public const int SHARE = 16384;
        public const int GARDENER = 32768;
    }
}
