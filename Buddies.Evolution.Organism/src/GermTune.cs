/*
 * Fixed tuning values for the germ model: load and titre limits, catch and shedding rates,
 * environment slot counts, timings, wild-strain drift, pruning intervals, route flags and starting
 * tropisms.
 */
namespace Buddies.Evolution.Organism;

public static class GermTune
{
    public const int L_MAX      = 1000000;
    public const int L0         =    1000;
    public const int Q          = 1024;
    public const int INF_SLOTS  =   4;
    public const int MEM_SLOTS  =  16;
    /// <summary>
    /// 65535 is the largest value held in 16 bits.
    /// </summary>
    public const int TITRE_MAX  = 65535;
    public const int EVICT_TRACE= 4096;
    public const int SICK_FULL  = 64000;
    public const double FEVER_MAX = 24.0;
    public const double VIR_HARM= 0.6375;
    public const double TOX_RATE= 0.05;
    public const double RESPONSE_ATP = 0.05;
    public const int MATERNAL_DIV=21;
    public const int TEND_TOPUP_DIV=4096;
    public const double R_C     = 3.0;
    public const int    TOUCH   = 2;
    public const double CATCH   = 4.0;
    public const long CATCH_DEN=3984375L;
    public const long CATCH16=64L;
    public const long ENV_SHED  = 1000;
    public const int ENV_GROUND_Q   =  512;
    public const int ENV_REST_X =   3;
    public const int ENV_WATER_Q    = 2048;
    public const int ENV_FOOD_Q = 307;
    public const int GROUND_SLOTS   =   2;
    public const int WATER_SLOTS    =   4;
    public const int ENV_HL_BASE    =  50;
    public const long FOUND_LOAD  = 300000;
    public const int CARRY_LOAD   =   5000;
    public const int MED_TICKS    =   600;
    public const int WARM_TICKS   =   600;
    public const int REST_TICKS   = 300;
    public const double WARM_AIR  = 12.0;
    public const double REST_DAMP = 0.9;
    public const int SCENT_CHEM   =  104;
    public const long SUSC_N   = 1024;
    public const int SICK_LOAD    = 10000;
    public const int INNATE_Q     =   1;
    public const int WILD_N = 3;
    public const int WILD_EVO = 2000;
    public const int WILD_DRIFT = 512;
    public const int WILD_WALK  =   96;
    public const int WILD_REP_LO  =  90;
    public const int WILD_REP_SPAN  =  20;
    public const double WILD_U      = 3.0;
    public const long SPILL_P24 = 19000;
    public const int  RESPONSE_Q    = 614;
    public const int PRUNE_AFTER  =  20000;
    public const int PRUNE_EVERY  =   1000;
    public const int SLOT_TRACE_MAX=  64;
    /// <summary>
    /// The route values are distinct single bits (1, 2, 4, 8), so they can be combined and tested
    /// as a mask.
    /// </summary>
    public const int ROUTE_CONTACT=1;
    public const int ROUTE_FOOD=2;
    public const int ROUTE_WATER=4;
    public const int ROUTE_GROUND=8;
    public static readonly int[] TROP_FOUNDERS={ 3, 6, 11, 4};
}
