using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // The shared dwelling record. Everything a buddy needs to find its home lives
    // here so it needs no search.
    public sealed class Dwelling
    {
        public int Id;
        public string Owner;            // genome seed of the founder, who lives here
        public int Form;
        public int Group;
        public int Hue;
        public int Door;
        public int Window;
        public double X, Y;
        public double Rw;
        public int Stage;
        public long Born;
        public bool Memorial;
        public int Nights;              // nights slept here
        public int Guests;              // distinct visitors
        public int Den;
        internal bool GeoSet;
        /// <summary>
        /// One byte per part, kept at the same index as the part list. Growing or reordering the
        /// parts must resize this array in step.
        /// </summary>
        public byte[] Part = new byte[0];                       // 0=NEED 1=SET 2=SEEN, index-aligned
        public long Done = -1;
        /// <summary>
        /// The order of this list is the build order. Only append, never sort it.
        /// </summary>
        public readonly List<Contrib> By = new List<Contrib>(); // builders in build order
        public readonly List<DecorItem> Decor = new List<DecorItem>();
        public long MemorialAt = -1;
        public readonly List<long> Blossoms = new List<long>();
        public long LastNight = -1;
        internal int Stamp = 1;
        /// <summary>
        /// Eight fixed geometry slots. Stamp is compared against HearthState.WallsStamp to tell
        /// whether these are stale.
        /// </summary>
        internal double[] GX = new double[8];
        internal double[] GY = new double[8];

        public Dwelling() { }
    }

    // A decorating on the record. Craft is 254 for a custom pattern that never got a
    // vote, 255 for fallen-good stock; Mats is the balanced material count.
    public sealed class DecorItem
    {
        public int Kind;
        public int Var;
        public int Hue;
        public int Slot;
        public long Tick;
        public int Craft;
        public int Mats;
        public string Maker;
        public string By = "";           // who completed it - credit for visitors' noticing

        public DecorItem() { }
    }

    // A shared practice hut, born on a buddy's first real piece.
    public sealed class PracticeHut
    {
        public int Id;
        public string By;
        public double X, Y;
        public int Pieces;
        public long Born;
        public long LastPiece;

        public PracticeHut() { }
    }

    // The shared hearth record. One per vale; lives on ValeShared. No scanning -
    // homes, huts and the commons are all here.
    public sealed class HearthState
    {
        public int V = 1;
        public long Born;
        public int Founded;
        public int Finished;
        public int Pieces;
        public int Fumbles;
        public int Nights;
        public int Visits;
        public int Gifts;
        public int Arranges;
        public int Memorials;
        public int NoRoom;
        public int Dens;
        public int NextId = 1;
        /// <summary>
        /// The capacity is only a starting size. MaxHomes can go past MAX_HOMES in a vivarium, and
        /// the list then grows.
        /// </summary>
        public readonly List<Dwelling> Homes = new List<Dwelling>(HearthTune.MAX_HOMES);
        public readonly List<PracticeHut> Huts = new List<PracticeHut>(HearthTune.MAX_HUTS);
        public int CommonsId = -1;
        public long CommonsLit = -1;
        public double ResX = -1, ResY = -1;
        /// <summary>
        /// Raise this whenever walls move, so each dwelling's Stamp falls behind and its cached
        /// geometry is rebuilt.
        /// </summary>
        public int WallsStamp = 1;       // geometry change notice
        public bool Disabled;

        // Derived seed base.
        internal uint Base;
        internal bool BaseSet;

        public HearthState() { }
    }

    // A buddy's own view of a home - what it remembers of the place.
    public sealed class HomeRec
    {
        public int Home;
        public int Form;
        public int Group;
        public int Hue;
        public int Door;
        public int Window;
        public int Stage;
        public int Parts;
        public int PartsSet;
        public int Softness;
        public int Nights;
        public int Guests;
        public double Rw;
        public int Den;
        public ulong Mask;
        public readonly List<DecorItem> Decor = new List<DecorItem>();
        public readonly List<string> Builders = new List<string>();
        public long Done = -1;
        public readonly List<ThingRec> Things = new List<ThingRec>();

        public HomeRec() { }
    }

    // A buddy's private home relationship - who lives where and what they're doing.
    public sealed class HearthLife
    {
        public int HomeId = -1;
        public int Skill;
        public int Built;
        public int Fumbled;
        public int Practice;
        public int Nights;
        public int Visits;
        public int Guests;
        public int Arranged;
        public int GiftsGiven;
        public int Tended;
        public int SeenForm;
        public long SawBuild = -1;
        public int WakePrev = 255;
        public int Act;                  // HAct values
        public int ActSlot = -1;
        public int ActHome = -1;
        public long ActRound = -1;
        public long ActEnd = -1;
        public double ActX, ActY;
        public int CarryHome = -1;
        public int CarrySlot = -1;
        public long BedNight = -1;
        public long AdmireCool = -1;
        public long VisitCool = -1;
        public long AsleepSince = -1;
        public int Firsts;               // bit 0 first part, 1 built, 2 hut started
        public HomeRec Rec;

        // Whether this life never touched the hearth - every field still at its start value.
        public bool IsDefault()
        {
            // Each comparison must match the field's initial value above. Adding a field or
            // changing a default without updating this makes saved default lives look touched.
            return HomeId == -1 && Skill == 0 && Built == 0 && Fumbled == 0 && Practice == 0
                && Nights == 0 && Visits == 0 && Guests == 0 && Arranged == 0 && GiftsGiven == 0
                && Tended == 0 && SeenForm == 0 && SawBuild == -1 && WakePrev == 255 && Act == 0
                && ActSlot == -1 && ActHome == -1 && ActRound == -1 && ActEnd == -1
                && ActX == 0.0 && ActY == 0.0 && CarryHome == -1 && CarrySlot == -1
                && BedNight == -1 && AdmireCool == -1 && VisitCool == -1 && AsleepSince == -1
                && Firsts == 0 && Rec == null;
        }
    }
}
