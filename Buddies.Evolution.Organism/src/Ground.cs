using System;

namespace Buddies.Evolution.Organism;

/// <summary>
/// The authored description of a world's ground.
/// </summary>
public sealed class GroundSpec
{
    /// <summary>
    /// Per-item stride of the flat arrays below, so item i of Bumps starts at i * BUMP. An array's
    /// length should be a whole multiple of its stride.
    /// </summary>
    public const int BUMP = 5, BASIN = 7, GIANT = 10, MARK = 4, DECK = 9;
    public const int MAX_BUMPS = 64;
    public const int MAX_BASINS = 12;
    public const int MAX_CHANNELS = 4;
    public const int MAX_PTS = 32;
    public const int MAX_GIANTS = 256;
    public const int MAX_MARKS = 32;
    public const int MAX_DECKS = 8;
    /// <summary>
    /// 65 * 65 = 4225, one more row and column than the 64 * 64 cell grids in GroundState. This is
    /// the same size as Hc.
    /// </summary>
    public const int RELIEF_LEN = 4225;
    public const double RELIEF_MAX = 64d;

    /// <summary>Flat height.</summary>
    public double Base;
    /// <summary>Per-cell relief heights.</summary>
    public double[] Relief;
    /// <summary><see cref="BUMP"/> doubles each: x, y, rx, ry, height.</summary>
    public double[] Bumps = Array.Empty<double>();
    /// <summary><see cref="BASIN"/> doubles each: x, y, rx, ry, depth,
    /// usual, spill.</summary>
    public double[] Basins = Array.Empty<double>();
    /// <summary>
    /// Index-aligned with Basins, so entry i gives the LiqKind of basin i.
    /// </summary>
    public int[] BasinLiq = Array.Empty<int>();
    public GroundChannelSpec[] Channels = Array.Empty<GroundChannelSpec>();
    /// <summary><see cref="GIANT"/> doubles each.</summary>
    public double[] Giants = Array.Empty<double>();
    /// <summary><see cref="MARK"/> doubles each.</summary>
    public double[] Marks = Array.Empty<double>();
    /// <summary><see cref="DECK"/> doubles each: x, y, r, height, x0, y0, x1,
    /// y1, watch.</summary>
    public double[] Decks = Array.Empty<double>();

    /// <summary>Buddies per world.</summary>
    public int Buddies;
}

/// <summary>A channel as authored in a <see cref="GroundSpec"/>.</summary>
public sealed class GroundChannelSpec
{
    public double W, Depth, FordRise;
    public int Liq;
    public double[] Pts = Array.Empty<double>();
    /// <summary>
    /// These indices default to -1 until set.
    /// </summary>
    public int From = -1, To = -1, FordAt = -1;
}

/// <summary>The liquid a channel carries.</summary>
public static class LiqKind
{
    /// <summary>
    /// The values index KEYS, so each constant must stay in step with its key's position, and COUNT
    /// must equal KEYS.Length.
    /// </summary>
    public const int WATER = 0, LAVA = 1, BRINE = 2, HOT = 3, SULFUR = 4, COUNT = 5;
    public static readonly string[] KEYS = { "water", "lava", "brine", "hot", "sulfur" };
}

/// <summary>The kind of a mark on the ground.</summary>
public static class MarkKind
{
    /// <summary>
    /// The values index KEYS, so each constant must stay in step with its key's position, and COUNT
    /// must equal KEYS.Length.
    /// </summary>
    public const int SITE = 0, DEN = 1, CAMP = 2, CAVE = 3, COUNT = 4;
    public static readonly string[] KEYS = { "site", "den", "camp", "cave" };
}

// ========================== Authored ground ==============================================

internal sealed class GroundPool
{
    public double Lmin, Spill, Usual, VolUsual, VolSpill;
    public double X, Y, Rx, Ry, Depth;
    public int Catch;
    public bool Puddle;
    public double Level;
    public int K, Liq;
    public int[] Cells = Array.Empty<int>();
    public double[] H = Array.Empty<double>();
    public double[] Pref = new double[1];
    public int Out = -1;
}

internal sealed class GroundChan
{
    public double W, Depth, FordRise;
    public int Catch, Liq;
    public double[] X = Array.Empty<double>();
    public double[] Y = Array.Empty<double>();
    public double[] Arc = Array.Empty<double>();
    public double FordArc = -1;
    public int From = -1, To = -1, FordAt = -1;
    public int[] Band = Array.Empty<int>();
}

/// <summary>
/// The runtime state of a world's ground.
/// </summary>
public sealed class GroundState
{
    public GroundSpec Spec;
    internal int LavaN;

    internal int[] Links;
    internal double Lost;

    public double CellU, CellArea;

    /// <summary>
    /// Hc holds 65 * 65 entries, matching RELIEF_LEN. The per-cell grids below hold 64 * 64 = 4096
    /// entries.
    /// </summary>
    internal readonly double[] Hc = new double[4225];
    internal readonly double[] Hs = new double[4096];
    internal readonly double[] Rel = new double[4096];
    internal readonly byte[] Cliff = new byte[4096];
    internal readonly byte[] Look = new byte[4096];
    internal readonly byte[] Canopy = new byte[4096];
    /// <summary>
    /// sbyte holds -128 to 127, so MAX_BASINS, MAX_CHANNELS and MAX_DECKS must stay below 128 for
    /// their indices to fit in these maps.
    /// </summary>
    internal readonly sbyte[] PoolOf = new sbyte[4096];
    internal readonly sbyte[] ChanOf = new sbyte[4096];
    internal readonly double[] ChanBed = new double[4096];
    internal readonly byte[] Wet = new byte[4096];
    internal readonly byte[] High = new byte[4096];
    internal readonly byte[] Exempt = new byte[4096];
    internal readonly byte[] Lava = new byte[4096];
    internal readonly byte[] Heat = new byte[4096];
    internal int[] WarmCells = Array.Empty<int>();
    internal int[] DenSites = Array.Empty<int>();
    internal GroundDeck[] Decks = Array.Empty<GroundDeck>();
    internal readonly sbyte[] DeckOf = new sbyte[4096];
    internal GroundPool[] Pools = Array.Empty<GroundPool>();
    internal GroundChan[] Chans = Array.Empty<GroundChan>();
    internal GiantRead[] Giants = Array.Empty<GiantRead>();
    internal double[] VolLive = Array.Empty<double>();
    internal double[] FlowLive = Array.Empty<double>();
    /// <summary>
    /// Both arrays have length 4, the same as GroundSpec.MAX_CHANNELS. Raising that limit past 4
    /// overruns these fixed arrays.
    /// </summary>
    internal readonly double[] SpillIn = new double[4];
    internal readonly double[] FlowIn = new double[4];

    public int WaterStamp = 1, WayStamp = 1;

    internal bool Usual = true;
}
