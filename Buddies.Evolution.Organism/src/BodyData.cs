/*
 * Holds the body model's fixed tuning values and the record that tracks one creature's body over
 * its life. BodyTune gathers constants and a per-organ CLOCK table. BodyLife is the mutable state:
 * counters, sentinel starting values and factors that begin at 1. AgeReport, ChemRow and OrganRow
 * are plain rows of reported values with no logic.
 */
using System;
using static Buddies.Evolution.Organism.JsNum;

namespace Buddies.Evolution.Organism
{
    

public static class BodyTune {
public const double ATP_COST_BODY = 0.025;
public const double GENE_UPKEEP = 0.0001;
public const double REPAIR_AMINO = 0.02;
public const double REPAIR_NO_AMINO = 0.25;
public const double SCAR = 0.1;
public const double HARM_GAIN = 2.0;
public const double ACCOUNT_TAU = 500.0;
/// <summary>
/// Its exponent 2e-3 is 1 / ACCOUNT_TAU (1 / 500), so the value is about 0.998.
/// </summary>
public static readonly double ACCOUNT_KEEP = Math.Exp(-2e-3);
public const int COMPILE_CLOCK_X = 4;
public const int INIT_AMINO = 60;
public const int INIT_MUSCLE = 60;
public const int INIT_FAT = 60;
public const int INIT_WATER = 200;
public const int INIT_GLYCOGEN = 200;
public const double MUSCLE_NORM = 128.0;
public const int RESP_ATP = 2;
public const double WATER_SEEK_U = 30.0;
public const double DRINK_AT_U = 1.6;
public const double DRAUGHT = 12.0;
public const int WATER_SEEK_TICKS = 9;
public const int DRINK_EVERY = 4;
/// <summary>
/// Seven consecutive ids, 96 through 102.
/// </summary>
public const int F_LOWGLU = 96;
public const int F_STARVE = 97;
public const int F_FAST = 98;
public const int F_RICH = 99;
public const int F_AMINO = 100;
public const int F_FULL = 101;
public const int F_MFULL = 102;
public const double GUT_CAPACITY = 200.0;
public const double WATER_FULL = 255.0;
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
/// <summary>
/// Equals 1 − e^(−1/2000), about 0.0005, which is the complement of a keep factor over CORT_TAU
/// steps.
/// </summary>
public static readonly double CORT_RATE = 1.0 - Math.Exp(-5e-4 /* 1 / CORT_TAU */);
public const double HORM_TAU = 5000.0;
/// <summary>
/// Its exponent 2e-4 is 1 / HORM_TAU (1 / 5000), so the value is about 0.9998.
/// </summary>
public static readonly double HORM_KEEP = Math.Exp(-2e-4);
public const double HORM_LO = 30.0;
public const double HORM_HI = 140.0;
public const double HORM_GAIN = 2e-2;
public const double RESERVE_START = 128.0;
public const double FED_EASY = 60.0;
public const double WARM_SPAN = 24.0;
public const double TEND_EASY = 60.0;
public const double AGE_RATE_MIN = 0.5;
public const double AGE_RATE_MAX = 2.0;
public const double FRAIL_FROM = 0.55;
public const double FRAIL_K = 4.0;
/// <summary>
/// Has one entry per ORG id, 17 in all to match ORG.COUNT, and they sum to 31. For example, BRAIN
/// (0) has 8 and COMPILE (2) has 0.
/// </summary>
public static readonly int[] CLOCK = new[]{ 8, 2, 0, 2, 2, 3, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1 };
}

/// <summary>
/// Each array field is allocated per instance at a fixed size. VoteTot and VoteRef start null and
/// must be assigned before any use.
/// </summary>
public sealed class BodyLife {
  
public ulong DeadLogged;
public int GeneCount;
public double[] LT = new double[64];
public double Eaten;
/// <summary>
/// Starts at a far-past tick, so the gap since the last drink is very large before any drink.
/// </summary>
public long LastDrink = -1000000;
public int Drinks;
public bool DidDrink;
public double[] WasteBy = new double[11];
public int Refused;
public double Waste;
/// <summary>
/// Holds 960 entries, which is 64 times DMG.COUNT (15).
/// </summary>
public double[] Dmg = new double[960];
public float[] Eff = new float[64];
public float[] Paid = new float[64];
public int RefusedDrinks;
public bool MemOk;
public double MemX;
public double MemY;
public double MemBest = 1e9;
public int MemStall;
public int TripMode;
public double TripX;
public double TripY;
public double TripDist;
public bool SmellOk;
public double[] VoteTot;
public double[] VoteRef;
public int[] DrinksBy = new int[4];
public ulong HoldMask;
public long WaterT = -1;
public bool WaterOk;
public double WaterX;
public double WaterY;
public double BioAge;
public double AgeRate = 1;
public double CortAvg;
public double Hormesis;
public double Absorbed;
/// <summary>
/// Reserve starts at 128 and Size at 0.5, the values of RESERVE_START and SIZE_BORN. They are
/// written as literals, so changing those constants does not move these defaults.
/// </summary>
public double Reserve = 128.0;
public double Size = 0.5;
public int ReserveN;
public double FPace = 1;
public double FStress = 1;
public double FReserve = 1;
public double FMaint = 1;
public double FHorm = 1;
/// <summary>
/// Each BodyLife gets its own ImmuneLife and HurtLife.
/// </summary>
public ImmuneLife Immune = new ImmuneLife();
public HurtLife Hurt = new HurtLife();
public int RateClamps;
}

public sealed class AgeReport {
  public long Bio;
  public double BioAge;
  public double AgeRate;
  public double Pace;
  public double Stress;
  public double Reserve;
  public double Maintenance;
  public double Hormesis;
  public int Lifespan;
  public double LifeFrac;
  public double BioFrac;
  public double ReserveLevel;
  public double CortisolAvg;
  public double HormesisLevel;
  public double Size;
  public bool Frail;
  public int RateClamps;
}

public sealed class ChemRow {
  public int Chem;
  public string Name;
  public double V;
}

/// <summary>
/// TopSource and TopDamage carry only one cause and its amount.
/// </summary>
public sealed class OrganRow {
  public int Id;
  public string Name;
  public bool Present;
  public bool Active;
  public bool Dead;
  public bool Vital;
  public double Stl;
  public double Ltl;
  public double Eff;
  public double PaidPct;
  public string TopSource;
  public double TopDamage;
}
}
