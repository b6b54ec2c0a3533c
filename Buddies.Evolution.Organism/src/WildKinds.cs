/*
 * Builds a fixed catalogue of wild kinds (plants, animals and decomposers), each described by two
 * parallel arrays: the loci it carries and the founder value at each. The Plant, Animal and
 * Decomposer factories fill the shared block 0-15 plus their class's own blocks from the default
 * tables. Over then writes each kind's (locus, value) pairs on top. The static constructor builds
 * ALL and indexes it by id into BY_ID, which Of, ClassOf, NameOf and Sexual all read.
 */
namespace Buddies.Evolution.Organism;

// The wild kinds, each declared by its founder values at the loci it names; every locus a kind
// does not name keeps the default of its class.

public static class WildKinds
{
    /// <summary>
    /// Plant ids 0-3 equal their family numbers, which lets OfFam return the family itself; ids
    /// 16-24 run consecutively from MOTH for OfSpecies.
    /// </summary>
    public const int TREE = 0;
    public const int POD = 1;
    public const int HALO = 2;
    public const int LANTERN = 3;
    public const int MOTH = 16, PRISMFLY = 17, BEETLE = 18, HOPPER = 19, FIREFLY = 20;
    public const int SNAIL = 21, WORM = 22, BIRD = 23, SKIMMER = 24, TICK = 25;
    public const int PROWLER = 40;
    public const int MITE = 48, MOTE = 49;

    // A kind's index is its id, so this is also a constant-time lookup.
    private static readonly WildKind[] BY_ID;
    /// <summary>
    /// Holds the 17 kinds in declaration order with no gaps, unlike BY_ID.
    /// </summary>
    public static readonly WildKind[] ALL;

    // Loci 0-15, which every kind carries at these values unless it names them.
    private static readonly int[] SHARED =
        { 40, 100, 120, 120, 140, 80, 64, 128, 128, 128, 128, 40, 128, 64, 0, 0 };

    // The plant kinds' own loci, 16-31.
    private static readonly int[] PLANT =
    {
        140, 140, 100, 100, 40, 60, 80, 0,
          0,  40, 128,  40, 128, 120, 60, 100,
    };

    // The animal kinds' own loci, 32-55.
    private static readonly int[] ANIMAL =
    {
          0,   0,   0,   0,   0,   0, 120, 100,
        100,  20,   0,  60, 160,   0,  60, 100,
        100,   0,   0,   0,   0,   0,   0,   0,
    };

    // The animal brain weights at loci 56-79, stored as offsets from 128.
    private static readonly int[] BRAIN_W =
    {
        60, 40, -10, 10, 5, -20, 50, 40,
        -30, 20, 10, 0, 50, 30, -40, 10,
        -10, -10, 40, 20, 30, -30, -20, 0,
    };

    // A decomposer's own loci, 80-83.
    private static readonly int[] DECOMP = { 128, 128, 128, 40 };

    /// <summary>
    /// Returns null for ids outside 0-63 and also for slots no kind fills, such as 4 or 30.
    /// </summary>
    public static WildKind Of(int id) => id >= 0 && id < BY_ID.Length ? BY_ID[id] : null;
    /// <summary>
    /// Unknown ids give -1; the factories set class 0 for plants, 1 or 2 for animals and 3 for
    /// decomposers.
    /// </summary>
    public static int ClassOf(int id) => Of(id)?.Class ?? -1;
    /// <summary>
    /// Unknown ids still get a printable name, so 7 gives "kind 7".
    /// </summary>
    public static string NameOf(int id) => Of(id)?.Name ?? "kind " + id;

    /// <summary>
    /// Maps family 0-3 to the plant kind with that id, TREE through LANTERN; any other family gives
    /// -1.
    /// </summary>
    public static int OfFam(int fam) => fam is >= 0 and < 4 ? WILD_PLANT(fam) : -1;
    /// <summary>
    /// Maps s 0-8 to ids 16-24, MOTH through SKIMMER, so s = 2 gives 18, BEETLE; TICK at 25 lies
    /// outside that range.
    /// </summary>
    public static int OfSpecies(int s) => s is >= 0 and < 9 ? MOTH + s : -1;

    private static int WILD_PLANT(int fam) => fam;

    private static WildKind Plant(int id, string key, string name, int fam, int start, params int[] over)
    {
        // Slot i of loci names the locus whose founder value sits at f[i]; a plant's 32 slots hold
        // loci 0-31 in order, so slot and locus coincide.
        var loci = new int[32]; var f = new int[32];
        for (int i = 0; i < 16; i++) { loci[i] = i; f[i] = SHARED[i]; }
        for (int i = 0; i < 16; i++) { loci[16 + i] = 16 + i; f[16 + i] = PLANT[i]; }
        // Overrides run after the defaults so they replace them.
        Over(loci, f, over);
        return new WildKind
        {
            Id = id, Class = 0, Key = key, Name = name,
            Chroms = 4, Neurons = 0, Loci = loci, Founder = f, B18 = fam, Start = start,
        };
    }

    // An animal carries the shared loci, its own block at 32-55 and its brain at 56-79.
    private static WildKind Animal(int id, int cls, string key, string name, int b18, int neurons,
                                   int start, params int[] over)
    {
        // Uses 64 slots: 16 shared, 24 own and 24 brain loci. Here slot and locus differ: slot 16
        // holds locus 32 and slot 40 holds locus 56.
        const int fixedN = 64;
        var loci = new int[fixedN]; var f = new int[fixedN];
        for (int i = 0; i < 16; i++) { loci[i] = i; f[i] = SHARED[i]; }
        for (int i = 0; i < 24; i++) { loci[16 + i] = 32 + i; f[16 + i] = ANIMAL[i]; }
        // Brain founders are 128 plus the stored offset, so BRAIN_W[0] = 60 gives 188 and
        // BRAIN_W[14] = -40 gives 88, all within 0-255.
        for (int i = 0; i < 24; i++) { loci[40 + i] = 56 + i; f[40 + i] = 128 + BRAIN_W[i]; }
        // Overrides name loci, not slots, so a pair for locus 44 lands in slot 28; afterwards
        // class 2 kinds get six chromosomes rather than four.
        Over(loci, f, over);
        return new WildKind
        {
            Id = id, Class = cls, Key = key, Name = name,
            Chroms = cls == 2 ? 6 : 4, Neurons = neurons, Loci = loci, Founder = f, B18 = b18, Start = start,
        };
    }

    // A decomposer carries the shared loci and its own four at 80-83.
    private static WildKind Decomposer(int id, string key, string name, int start, params int[] over)
    {
        // Uses 20 slots: the 16 shared loci, then loci 80-83 in slots 16-19.
        const int fixedN = 20;
        var loci = new int[fixedN]; var f = new int[fixedN];
        for (int i = 0; i < 16; i++) { loci[i] = i; f[i] = SHARED[i]; }
        for (int i = 0; i < 4; i++) { loci[16 + i] = 80 + i; f[16 + i] = DECOMP[i]; }
        Over(loci, f, over);
        return new WildKind
        {
            Id = id, Class = 3, Key = key, Name = name,
            Chroms = 2, Neurons = 0, Loci = loci, Founder = f, Start = start,
        };
    }

    /// <summary>
    /// Writes each (locus, value) pair into the founder array at the slot carrying that locus,
    /// clamped to 0-255, so 300 becomes 255 and -5 becomes 0. A locus the kind doesn't carry, such
    /// as 44 for a plant, matches no slot and is skipped without error. If a locus is named twice,
    /// the later pair wins.
    /// </summary>
    private static void Over(int[] loci, int[] f, int[] over)
    {
        // Stepping by two reads pairs; a trailing unpaired entry fails i + 1 < Length and is
        // ignored.
        for (int i = 0; i + 1 < over.Length; i += 2)
        {
            // The search stops at the first match; each factory lays loci down without repeats, so
            // at most one slot can match.
            for (int j = 0; j < loci.Length; j++) if (loci[j] == over[i])
                { f[j] = over[i + 1] < 0 ? 0 : over[i + 1] > 255 ? 255 : over[i + 1]; break; }
        }
    }

    /// <summary>
    /// The default tables' field initialisers run before this body, so the factories see them
    /// filled.
    /// </summary>
    static WildKinds()
    {
        // Sized 64 so every current id, the largest being 49, has a slot; an id of 64 or more
        // would make the indexing below throw.
        BY_ID = new WildKind[64];
        // Each kind's overrides are (locus, value) pairs.
        ALL = new[]
        {
            Plant(TREE, "tree", "lattice tree", 0, 3,
                2, 230, 3, 70, 1, 220, 26, 200, 19, 200, 5, 40, 16, 170, 17, 170, 18, 60,
                20, 150, 21, 40, 22, 70, 25, 100, 27, 120, 28, 250, 29, 110, 31, 70,
                6, 150, 7, 80, 8, 170),
            Plant(POD, "pod", "pod bush", 1, 6,
                2, 150, 3, 140, 1, 120, 26, 90, 19, 120, 5, 90, 18, 190, 21, 170, 22, 200,
                25, 230, 27, 220, 28, 200, 14, 10, 6, 90, 7, 130, 30, 150),
            Plant(HALO, "halo", "halo ring", 2, 2,
                2, 120, 3, 110, 1, 60, 26, 230, 23, 160, 24, 30, 14, 60, 15, 10, 18, 80,
                25, 20, 27, 30, 28, 160, 6, 20, 7, 150, 29, 60),
            Plant(LANTERN, "lantern", "lantern patch", 3, 3,
                2, 50, 3, 220, 1, 70, 26, 40, 19, 50, 5, 200, 18, 130, 21, 120, 30, 210,
                25, 140, 27, 220, 28, 40, 6, 50, 7, 110, 29, 170),
            Animal(MOTH, 1, "moth", "glyph moth", 0, 14, 5,
                37, 220, 11, 220, 38, 120, 40, 150, 1, 30, 2, 60, 5, 60, 44, 200, 45, 120,
                6, 40, 7, 150),
            Animal(PRISMFLY, 1, "prismfly", "prism-fly", 1, 14, 5,
                37, 220, 11, 20, 38, 170, 41, 70, 1, 20, 2, 40, 5, 80, 44, 200, 45, 120,
                6, 50, 7, 140),
            Animal(BEETLE, 1, "beetle", "circuit beetle", 2, 12, 4,
                36, 170, 32, 60, 1, 50, 2, 120, 38, 50, 40, 130, 5, 50, 44, 180, 45, 20),
            Animal(HOPPER, 1, "hopper", "core hopper", 3, 18, 5,
                32, 220, 38, 200, 39, 160, 40, 120, 1, 50, 2, 80, 5, 70, 44, 200, 45, 20),
            Animal(FIREFLY, 1, "firefly", "pixel firefly", 4, 14, 8,
                37, 120, 11, 240, 41, 180, 14, 90, 43, 160, 1, 15, 2, 40, 5, 70, 44, 200, 45, 120),
            Animal(SNAIL, 1, "snail", "voxel snail", 5, 10, 3,
                32, 160, 36, 100, 38, 15, 1, 40, 2, 160, 5, 40, 44, 60, 43, 120, 45, 120, 10, 180),
            Animal(WORM, 1, "worm", "bit worm", 6, 8, 4,
                36, 230, 1, 20, 2, 100, 38, 20, 11, 128, 5, 60, 44, 40, 45, 20, 40, 200),
            Animal(BIRD, 1, "bird", "shard bird", 7, 24, 3,
                33, 160, 34, 160, 35, 60, 38, 230, 39, 200, 47, 200, 1, 90, 2, 200, 5, 30,
                44, 255, 45, 120, 43, 80),
            Animal(SKIMMER, 1, "skimmer", "skimmer", 8, 16, 3,
                35, 40, 37, 40, 45, 240, 38, 180, 1, 25, 2, 60, 5, 60, 44, 200),
            Animal(TICK, 1, "tick", "byte tick", -1, 8, 4,
                54, 220, 1, 8, 38, 30, 40, 200, 2, 120, 5, 100, 44, 128, 45, 20, 35, 0),
            Animal(PROWLER, 2, "prowler", "static prowler", -1, 96, 2,
                35, 240, 1, 160, 38, 190, 46, 150, 47, 170, 48, 170, 49, 40, 50, 50,
                51, 200, 52, 150, 53, 30, 11, 150, 2, 220, 4, 200, 5, 50, 44, 255,
                39, 100, 6, 20, 7, 90, 45, 20),
            Decomposer(MITE, "mite", "glow-mite", 8,
                80, 150, 81, 150, 82, 170, 1, 5, 2, 30, 5, 200, 83, 200),
            Decomposer(MOTE, "mote", "soil mote", 6,
                80, 90, 81, 90, 82, 110, 8, 190, 1, 4, 2, 80, 5, 120),
        };
        // Indexing happens only once ALL is complete; ids must be distinct, or a later kind would
        // replace an earlier one in BY_ID.
        foreach (var k in ALL) BY_ID[k.Id] = k;
    }

    /// <summary>
    /// Chooses sexual reproduction by the class of the genome's kind.
    /// </summary>
    public static bool Sexual(WildGenome g)
    {
        int cls = ClassOf(g.Kind);
        // Plants pass g.X(27) to WildLoci.Pollination, and any nonzero result counts as sexual.
        if (cls == 0) return WildLoci.Pollination(g.X(27)) != 0;
        // Decomposers are never sexual.
        if (cls == 3) return false;
        // Every other class, including unknown kinds whose ClassOf is -1, is sexual when X(44) is
        // at least 128. Founder values at 44 range from 40 for the worm to 255 for the bird and
        // prowler.
        return g.X(44) >= 128;
    }
}
