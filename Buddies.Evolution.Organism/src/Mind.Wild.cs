using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
// What ended a life: none lives forever.
public static class WildCause
{
    /// <summary>
    /// These values index NAMES and DeathBy; a new cause must go at the end, with COUNT and NAMES
    /// extended to match.
    /// </summary>
    public const int AGE = 0, STARVED = 1, EATEN = 2, POISONED = 3, GERM = 4,
                     COLD = 5, HEAT = 6, GRAZED = 7, DROUGHT = 8, TRAMPLED = 9, MOBBED = 10;
    public const int COUNT = 11;
    public static readonly string[] NAMES = {"age","starved","eaten","poisoned","germ","cold","heat","grazed","drought","trampled","mobbed"};
}

// The kinds of interaction that are counted.
public static class WildInteract
{
    /// <summary>
    /// These values index NAMES, Interact and EpochInteract; COUNT and NAMES must stay the same
    /// length as this list.
    /// </summary>
    public const int GRAZE = 0, PREDATE = 1, POLLINATE = 2, DISPERSE = 3, DECOMPOSE = 4,
                     INFECT = 5, PARASITE = 6, COMPETE = 7, SHELTER = 8, MIMIC = 9,
                     MUTUAL = 10, HUNT_BUDDY = 11;
    public const int COUNT = 12;
    public static readonly string[] NAMES = {"grazing","predation","pollination","seed dispersal","decomposition",
        "infection","parasitism","competition","shelter","mimicry","mutualism","a buddy hunted"};
}

// What a wild was doing, for the eye.
public static class WildMode
{
    /// <summary>
    /// Mode values index NAMES, so the two lists must stay in the same order.
    /// </summary>
    public const int IDLE = 0, FLEE = 1, FEED = 2, MATE = 3, REST = 4,
                     STALK = 5, CHASE = 6, ATTACHED = 7, DRIVEN_OFF = 8;
    public static readonly string[] NAMES = {"idle","fleeing","feeding","seeking a mate","resting",
        "stalking","chasing","attached","driven off"};
}

public sealed class WildAnimal
{
    public int Id, Kind, Class;
    public WildGenome Gen;
    public double X, Y, Hx, Hy;
    public int Hp = 255;                 // hp/255; dead at 0
    public int E, N, Age;
    public int Mode, Target;
    public int Cool;
    public int[] Neu;
    public int AvoidWarn;
    public Strain G;                     // what it carries
    public int Load, Host;
    public int Young, Kills;
    // the drawn wire, cached for the relation
    internal int TKind;                  // one of TK_*
    internal int TIdx;
    internal double Tx, Ty, Fx, Fy;
    internal int MIdx;

    /// <summary>A plant's pollen, carried by an animal.</summary>
    public WildGenome Pollen;
    /// <summary>A seed it carries, and when it drops.</summary>
    public WildGenome Seed;
    public int SeedT;

    public const int TK_NONE = 0, TK_PLANT = 1, TK_THING = 2, TK_ANIMAL = 3, TK_BUDDY = 4,
                     TK_LITTER = 5, TK_MATE = 6, TK_HOST = 7;

    public bool Alive => Hp > 0;
}

/// <summary>What the web remembers of one wild life.</summary>
public sealed class WebLife
{
    // What it has eaten, last.
    public int MealTox, MealToxK, MealMed, MealMedK, MealSweet;
    public WildGenome MealGen;
    public long MealTick = -1;

    public int Alarm;
    public long AlarmTick = -1;

    public int Act;                      // WildMode
    public double ActX, ActY;
    public long ActRound = -1, ActEnd = -1;
    public bool Den;
    public double DenX, DenY;

    // The caste they grew into.
    public bool Helper;
    public int Caste;
    public int Tended, Fed, HungerN;
    public long HungerSum;
    public string HelpsAt = "";
    public bool Returned;
    public long HuntedTick = -1, BittenTick = -1, SafeTick = -1;
    public int Alarms, Mobs, Digs, Marks, Escapes, Bites;
}

/// <summary>The holder, and the counts the instruments read.</summary>
public sealed class WebState
{
    public int V = 1;
    public int NextLife = 1;
    public readonly List<WildAnimal> Animals = new List<WildAnimal>();
    public readonly int[] SoilN = new int[256], LitterN = new int[256], LitterE = new int[256];
    public readonly byte[] SoilSeen = new byte[256];

    // every life that has begun and ended, and why.
    public readonly int[] Births = new int[64];
    public readonly int[] Deaths = new int[64];
    public readonly int[] Alive = new int[64];
    /// <summary>
    /// Laid out as COUNT slots for each of 64 kinds, which is COUNT * 64 cells in all.
    /// </summary>
    public readonly int[] DeathBy = new int[WildCause.COUNT * 64];
    public int LastPart = -1, LastEvent = -1;

    /// <summary>The numbers the instruments read, as the world sends them up.</summary>
    public long FoundN, OutsideInN, OutsideOutN, ToBuddiesN;
    public long FoundE, LightE, HeatE, ToBuddiesE, BodiesE;
    public long Audits, AuditFails, LastGapN, LastGapE;
    public long Kills, BuddyHunts, BuddyBites, Mobbings, Alarms;
    public readonly long[] Interact = new long[WildInteract.COUNT];
    /// <summary>
    /// Holds COUNT counters for each of 16 slots.
    /// </summary>
    public readonly int[] EpochInteract = new int[WildInteract.COUNT * 16];
    public int LogHead = 0, LogCount = 0;
    public readonly int[] Ops = new int[5];
    public long CountAt = -1;

    // the shared odor layer.
    public readonly byte[] Scent = new byte[256];

    public readonly WildGenome[] Bank = new WildGenome[16];

    public readonly WildRec[] Log = new WildRec[512];
}

public sealed class WebReport
{
    public int Part, Event, DriftT;
    public long Year;
    public readonly int[] Alive = new int[64], Born = new int[64], Died = new int[64];
    public long GapN, GapE, Audits, AuditFails;
    public long Kills, BuddyHunts, BuddyBites, Mobbings, Alarms;
    public string YearText = "";
    public readonly List<WildAnimalView> Animals = new List<WildAnimalView>();
    public readonly List<string> Interactions = new List<string>();
}

// Switches read from the environment: a time-shift of the wilds, and the ablations.
public static class WildSwitch
{
    // "tick:t" — the tick of the shift, and its size, held to ±200.
    private static long ShiftPart(int i)
    {
        // An empty, malformed or unparsable value gives 0 for both the tick and the size.
        string s = Environment.GetEnvironmentVariable("B22_SHIFT");
        if (string.IsNullOrEmpty(s)) return 0;
        var parts = s.Split(':');
        if (parts.Length != 2 || !long.TryParse(parts[i].Trim(), out long n)) return 0;
        // The tick (part 0) can't be negative; the size (part 1) is clamped to -200..200, so
        // "500:-350" gives tick 500 and size -200.
        if (i != 1) return n >= 0 ? n : 0;
        if (n < -200) return -200;
        if (n > 200) return 200;
        return n;
    }

    private static bool Has(string name)
    {
        // Entries are comma-separated and compared after trimming and lower-casing, so " NoWeb "
        // matches; a missing variable matches nothing.
        foreach (var part in (Environment.GetEnvironmentVariable("B19_ABLATE") ?? "").Split(','))
            if (part.Trim().ToLowerInvariant() == name) return true;
        return false;
    }

    /// <summary>
    /// These are read once, when the class is first used, so changing the environment later has no
    /// effect.
    /// </summary>
    public static readonly long ShiftTick = ShiftPart(0);
    public static readonly int ShiftT = (int)ShiftPart(1);
    public static readonly bool NoPredators = Has("nopredators");
    public static readonly bool Frozen = Has("frozenwilds");
    public static readonly bool NoClimate = Has("noclimate");
    public static readonly bool NoBuilding = Has("nobuilding");
    public static readonly bool NoColonies = Has("nocolonies");
    public static readonly bool NoSymbionts = Has("nosymbionts");
    public static readonly bool NoWeb = Has("noweb");
    public static readonly string[] Known = {"nopredators","frozenwilds","noclimate","nobuilding","nocolonies","nosymbionts","noweb"};
}
}
