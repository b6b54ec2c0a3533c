using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The wild ground of one world: the pond and puddles, the flora, buried caches, the wild
    /// things lying about, the soil, wear and turned-ground marks, the critter field and its
    /// counters. WildsJson writes and reads every saved field; the rest is per-session.
    /// </summary>
    public sealed class WildsState
    {
        public int V = 1;
        public long Born;
        /// <summary>0 meadow, 1 abyssal, 2 crystal, 3 volcanic, 4 digital.</summary>
        public int Theme;
        /// <summary>
        /// Daylight 0..255; 221 is what an unwilded world reports, and below 40 is night.
        /// </summary>
        public int Light = 221, EcoLight = 221;
        /// <summary>The weather spell last seen by the eco round; -1 before the first.</summary>
        public long Spell = -1;
        public long Eco, EcoTick;
        /// <summary>The wet shore mark, which follows a rising pond at once and falls slowly.</summary>
        public int ShoreLevel = 620;
        public PondState Pond;
        public readonly List<Flora> Flora = new List<Flora>();
        public readonly List<CacheSpot> Caches = new List<CacheSpot>();
        public readonly List<Puddle> Puddles = new List<Puddle>();
        public readonly List<WildThing> Wild = new List<WildThing>();
        /// <summary>The 16x16 soil grid.</summary>
        public byte[] Soil = new byte[256];
        /// <summary>The 32x32 wear grid.</summary>
        public byte[] Wear = new byte[1024];
        /// <summary>The turned-ground marks on the 16x16 grid, one 0/1 flag a cell.</summary>
        public byte[] Turned = new byte[256];
        /// <summary>Critters live per species, 0..POP_CAP.</summary>
        public readonly int[] Pop = new int[9];
        public readonly List<CritterStartle> Startles = new List<CritterStartle>();
        public readonly List<CritterPerch> Perches = new List<CritterPerch>();
        public readonly List<CritterBond> Bonds = new List<CritterBond>();
        /// <summary>One bit per species ever seen in this world (9 bits).</summary>
        public int SeenMask;
        /// <summary>The tick each species was first seen; -1 while unseen.</summary>
        public readonly long[] SeenAt = { -1, -1, -1, -1, -1, -1, -1, -1, -1 };
        /// <summary>One bit per weather kind ever seen.</summary>
        public int SpellsSeen;
        public int Sprouts, Fruits, Burials, Finds, Keepsakes, HandPlanted, Withered, Rotted, Drops;
        /// <summary>Shared by caches and flora, so ids are unique across both lists.</summary>
        public int NextId = 1;

        /// <summary>
        /// Each critter slot's anchor this round (kind, flora index, point), one entry per flat
        /// slot; AnchorsAt is the eco round they were made for, -1 for none.
        /// </summary>
        public long AnchorsAt = -1;
        public readonly int[] AnchorKind = new int[Critters.SLOTS];
        public readonly int[] AnchorIdx = NewIdx(Critters.SLOTS);
        public readonly double[] AnchorX = new double[Critters.SLOTS];
        public readonly double[] AnchorY = new double[Critters.SLOTS];

        /// <summary>The wild web, founded in a body vivarium; null elsewhere.</summary>
        public WebState Web;
        /// <summary>The change layer (ground relief, dens); null while nothing has changed.</summary>
        public ChangeState Change;

        /// <summary>A weather kind held for every spell (developer pin); -1 for none.</summary>
        public int DevSpell = -1;
        /// <summary>The developer spawn-all latch: every critter slot is live.</summary>
        public bool DevAll;
        /// <summary>
        /// The cached weather and the tick it was read at; -1 forces a fresh read.
        /// </summary>
        public WeatherNow Now;
        public long NowTick = -1;
        /// <summary>Set when a fault disabled the wilds for this session.</summary>
        public bool Disabled;
        /// <summary>Bumped on every mark change, so a reader can repaint.</summary>
        public int MarksStamp;

        /// <summary>The plantable-cell count and the tick it was taken at.</summary>
        internal long PlantTick = -1;
        internal int PlantN;

        // Derived seed base.
        internal uint Base;
        internal bool BaseSet;

        private static int[] NewIdx(int n)
        {
            var a = new int[n];
            for (int i = 0; i < n; i++) a[i] = -1;
            return a;
        }
    }
}
