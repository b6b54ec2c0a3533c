using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public static class CareDoors
    {
        public const int MEDICINE = 0;
        public const int WARM = 1;
        public const int FEED = 2;
        public const int REST = 3;
        public const int MOVE = 4;
        public static readonly string[] NAMES = { "MEDICINE", "WARM", "FEED", "REST", "MOVE" };

        public static bool Apply(Sim sim, int verb, double x, double y)
        {
            ImmuneLife immune = Immune.Of(sim);
            World world = sim != null ? sim.World : null;
            ValeShared v = world != null ? world.Shared : null;
            // Only a live, uncarried creature in a 2D world with shared vale state can be cared
            // for; anything else gets false and nothing is changed.
            if (immune == null || sim == null || !sim.Alive || world == null || world.Dim != 2
                || v == null || world.Carried) return false;
            // Care windows run on the creature's bio clock. Medicine and warmth last 600 bio
            // ticks, rest lasts 300.
            long now = sim.Clocks.Bio;
            switch (verb)
            {
                case MEDICINE:
                    immune.MedUntil = now + 600;
                    BiochemStep.FireStim(sim, 4, 70.0, 0);
                    WorldStep.LogLife(sim, "milestone", "given medicine");
                    return true;
                case WARM:
                    immune.WarmUntil = now + 600;
                    return true;
                case REST:
                    immune.RestUntil = now + 300;
                    return true;
                case FEED:
                {
                    var spec = v.Span;
                    int best = -1; double bestDist = double.MaxValue;
                    for (int i = 0; i < world.Objects.Count; i++)
                    {
                        WorldObject o = world.Objects[i];
                        // Only present, uncarried, ingestible objects are candidates; any with
                        // Fresh above zero are passed over too.
                        if (o == null || !o.Present || o.Carried || o.Fresh > 0
                            || o.Kind < 0 || o.Kind >= Norvanor.KIND_INFO.Length || !Norvanor.KIND_INFO[o.Kind].Ingestible)
                            continue;
                        double dist = World2D.DistU(spec, world.X, world.Y, o.X, o.Y);
                        if (dist < bestDist) { bestDist = dist; best = i; }
                    }
                    if (best < 0) return false;
                    // The food is placed a little ahead of the creature, 0.02 along its heading.
                    return Doors2D.MoveObject2(sim, best, world.X + world.Hx * 0.02, world.Y + world.Hy * 0.02);
                }
                case MOVE:
                    if (!Js.IsFinite(x) || !Js.IsFinite(y)) return false;
                    // The target is clamped inside the walls. The footing is rebuilt before
                    // Landing2D so the landing sees the current ground.
                    x = World2D.ClampWall(x); y = World2D.ClampWall(y);
                    World2DFoot.Rebuild(v);
                    World2DStep.Landing2D(sim, ref x, ref y);
                    // Vertical speed is zeroed so the moved creature does not carry a fall with
                    // it.
                    world.X = x; world.Y = y; world.Lv = 0;
                    return true;
                default: return false;
            }
        }
    }

    // HurtKind ids: the origin of a hurt, everything the world deals to a body.
    public static class HURT
    {
        /// <summary>
        /// N is the count of kinds and sizes Taken; NAMES must keep one entry per kind in this
        /// order.
        /// </summary>
        public const int CUT = 0, BITE = 1, PUNCTURE = 2, CRUSH = 3, FRACTURE = 4, SPRAIN = 5, BURN = 6,
            FROST = 7, HEAT = 8, DROWN = 9, POISON = 10, VENOM = 11, INFECTION = 12, FALL = 13, TENDED = 14,
            CARE = 15, LICK = 16, INGEST = 17, N = 18;
        public static readonly string[] NAMES =
            { "cut", "bite", "puncture", "crush", "fracture", "sprain", "burn", "frost", "heat stroke",
              "drowning", "poison", "venom", "infection", "fall", "tended", "care", "licked", "swallowed" };
        /// <summary>
        /// Ids out of range still get a readable name rather than an error.
        /// </summary>
        public static string Name(int k) => k >= 0 && k < NAMES.Length ? NAMES[k] : "harm " + k;
        /// <summary>
        /// Only cuts, bites, punctures and burns break the skin; the others never leave an open
        /// wound.
        /// </summary>
        public static bool Opens(int k) => k == CUT || k == BITE || k == PUNCTURE || k == BURN;
        // The nocicept channel a cause feels through: 0 itch, 1 burn, 2 cold, 3 chem.
        public static int NociKind(int k) { if (k == BURN || k == HEAT) return 1; if (k == FROST) return 2; if (k == POISON || k == VENOM || k == INFECTION) return 3; return 0; }
    }

    // A body part, the way the wounds name them: the region it belongs to, the tissue a strike of
    // each region may reach, and the special ids INSIDE and ANY.
    public static class BodyPart
    {
        // the four regions of the body
        public const int REGION_HEAD = 0, REGION_CHEST = 1, REGION_BACK = 2, REGION_BELLY = 3, N_REGION = 4;
        public static readonly string[] REGIONS = { "head", "chest + forelegs", "back + hind legs", "belly" };
        public const int INSIDE = -2, ANY = -1;   // a wound inside a sealed gut/organ; any part
        // the tissue a strike of each region can reach
        public static readonly int[][] UNDER = new int[][]
        {
            new[]{11, 34, 12, 29, 16, 30, 18, 31, 32, 27, 15, 0},   // head
            new[]{11, 34, 8, 33, 28, 12, 38, 39, 6, 5},             // chest + forelegs
            new[]{11, 34, 8, 33, 28, 12, 7, 35},                    // back + hind legs
            new[]{11, 34, 9, 8, 23, 17, 3, 19, 20, 4, 21},          // belly
        };
        public static int RegionOf(int part)
        {
            if (part == 0) return REGION_HEAD;
            // Parts 10..25 are limbs: the first four of them count as chest and forelegs, the rest
            // as back and hind legs.
            if (part >= 10 && part < 26) return part - 10 >= 4 ? REGION_BACK : REGION_CHEST;
            if (part == 30) return REGION_BACK;
            // Negative ids (INSIDE, ANY) and part 1 count as chest.
            if (part == 1 || part < 0) return REGION_CHEST;
            return REGION_BELLY;
        }
        public static bool IsLimb(int part) => part >= 10 && part < 26;
        public static string Name(int part) => part == INSIDE ? "inside" : part == ANY ? "anywhere" : FormScars.PartName(part);
    }

    // One WOUND: a kind of hurt, at a part (INSIDE for a gut/organ), its depth and size, the blood
    // lost, the clot, the infection load, when it was first felt, and how far along the healing
    // stages it is (0 open → 1 clotted → 2 scabbed → 3 rebuilding → 4 scar).
    public sealed class Wound
    {
        public int Kind;            // a HURT.*
        public int Part;            // >= 0; BodyPart.INSIDE
        public double Depth;        // how deep
        public double Size;         // how much open flesh
        public double Bleed;        // accumulated blood lost from this wound
        public double Clot;         // 0 unsealed → 1 sealed
        public double Infect;       // > 0: the wound is in trouble — Infect IS the load
        public long Born;           // first felt (tick)
        public int Stage;           // 0 open, 1 clotted, 2 scabbed, 3 rebuilding
        public double Set;          // a bone's setting
        public bool Crooked = false; // set out of true
        public string By;           // the cause of the wound

        /// <summary>
        /// Only a cut, bite, puncture or burn wound counts as open, and only while open or clotted.
        /// A scab, stage 2, closes it.
        /// </summary>
        public bool Open => Stage <= 1 && HURT.Opens(Kind);
        public static readonly string[] STAGES = { "open", "clotted", "scabbed", "rebuilding", "scar" };
    }

    // The "life" side of what has touched a body.
    public sealed class HurtLife
    {
        // harm arrives ahead of the step and is buffered here
        public readonly Exposure[] Inbox = new Exposure[16];
        public int InboxN;
        public int InboxDropped;
        public double LungWater;                  // the water in the lungs

        public readonly List<Wound> Wounds = new List<Wound>();
        /// <summary>
        /// NaN means no height has been recorded yet, so the first step has nothing to measure a
        /// fall from.
        /// </summary>
        public double LastH = double.NaN;   // last tick's height, for the next step's fall measure
        public readonly double[] Sens = new double[16];        // per channel, around 1
        public readonly int[] Taken = new int[18];             // how many times each HURT.* kind, lifetime
        public readonly string[] LastBy = new string[15];      // the cause of each cause band's last harm
        public readonly double[] Noci = new double[16];   // per channel: the running mean nociception
        public double ErrorLoad;
        // derived this tick, published to the body's observer
        public readonly double[] Out = new double[16];
        public double LastX, LastY;                        // the last position watched for a move
        // aggregates the mind reads, and the care door's tallies
        public double Pain = 0, Reflex = 0, Relief = 0, Bleeding = 0;
        public int Healed = 0, Tended = 0, Cared = 0, Falls = 0, WoundInfections = 0, Lesion = 0;
        public double OpenArea = 0, InfectLoad = 0, Doses = 0, Mobility = 1.0;
        public int Inspected = 0;
        public bool Fractured = false, AnyOpen = false;
        public long TendedT = NEVER, RestT = NEVER;
        // per-channel mailboxes, zeroed before every drain
        public double WClot, WKnit, WCleanse, WBloodMake, WPurge, WAcid, WFilter,
            WShiver, WGlow, WAlarm, WSensitise, WRelief, WBlock, Heave;
        public void ClearWrites()
        {
            Heave = 0; WClot = WKnit = WCleanse = WBloodMake = WPurge = WAcid = WFilter =
                WShiver = WGlow = WAlarm = WSensitise = WRelief = WBlock = 0;
        }
        /// <summary>
        /// The sentinel for never tended or rested; it is far enough back that a time since it
        /// always reads as long ago.
        /// </summary>
        public const long NEVER = -100000;

        public bool IsDefault()
        {
            // A record counts as default only if every tally and array is at its starting value.
            // Aggregates derived each tick, such as Pain and Out, are not checked.
            return InboxN == 0 && InboxDropped == 0 && Wounds.Count == 0 && LungWater == 0.0
                && double.IsNaN(LastH) && LastX == 0 && LastY == 0 && ErrorLoad == 0.0
                && Healed == 0 && Tended == 0 && Cared == 0 && Falls == 0 && WoundInfections == 0 && Lesion == 0
                && Doses == 0.0 && Inspected == 0 && AllZero(Taken) && AllZero(Sens) && AllZero(Noci)
                && TendedT == NEVER && RestT == NEVER;
        }

        static bool AllZero(int[] a)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] != 0) return false;
            return true;
        }
        static bool AllZero(double[] a)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] != 0.0) return false;
            return true;
        }
    }
}
