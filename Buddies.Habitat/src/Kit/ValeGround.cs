/* The vale's ground: its base height, relief and surface planes, and
   the item lists (bumps, basins, channels, giants, flora, decks, marks)
   with their bounds and cell layouts. */

using System.Collections.Generic;

namespace Buddies.Habitat.Kit {

    /// <summary>
    /// Ground items are stored as double arrays whose cell meaning comes from the index constants
    /// below. For example, a giant row holds its kind at GKIND and its variant at GVAR.
    /// SceneCheck's frontier account reads only Giants, Flora and Relief.
    /// </summary>
    public sealed class ValeGround {
        public double Base;
        /// <summary>
        /// The constants size Relief as 65 x 65 vertices (ReliefLen 4225), which is 64 cells per
        /// side as the frontier account assumes.
        /// </summary>
        public double[] Relief;
        /// <summary>
        /// Its length constant is SurfaceLen, 64 x 64 = 4096.
        /// </summary>
        public byte[] Surface;
        /// <summary>
        /// Both fields are set by BindWorld from a ValeWorld.
        /// </summary>
        public double ReliefSpan;
        public double ReliefCz;
        public readonly List<double[]> Bumps = new List<double[]>();
        public readonly List<double[]> Basins = new List<double[]>();
        public readonly List<GroundChannel> Channels = new List<GroundChannel>();
        public readonly List<double[]> Giants = new List<double[]>();
        public readonly List<double[]> Flora = new List<double[]>();

        /// <summary>
        /// Counts and value ranges for the item lists. Nothing in this class enforces them.
        /// </summary>
        public const int MaxBumps = 64;
        public const int MaxBasins = 12;
        public const int MaxChannels = 4;
        public const int MaxChannelPts = 32;
        public const int MaxGiants = 256;
        public const int MaxFlora = 2000;
        public const int MaxDecks = 8;
        public const int MaxMarks = 32;
        /// <summary>
        /// 65 vertices per side leave 64 cells between them, hence ReliefN - 1 in the triangle
        /// math.
        /// </summary>
        public const int ReliefN = 65;
        public const int ReliefLen = 4225;   // ReliefN^2
        public const int SurfaceN = 64;
        public const int SurfaceLen = 4096;  // SurfaceN^2
        public const double FloraSMin = 0.05;
        public const double FloraSMax = 32;
        public const double DeckWMin = 0.1;
        public const double DeckWMax = 64;
        public const double RMin = 0.05;
        public const double RMax = 512;
        public const double HMax = 64;
        public const double DepthMin = 0.01;
        public const double GiantMax = 512;
        public const int VarMax = 63;

        /* bump item cells */
        public const int BX = 0, BZ = 1, BR = 2, BH = 3, BSTEEP = 4, BUMP_N = 5;
        /* basin item cells */
        public const int SX = 0, SZ = 1, SRX = 2, SRZ = 3, SDEPTH = 4, SUSUAL = 5, SOUT = 6,
                         BASIN_N = 7;
        /* giant item cells */
        public const int GKIND = 0, GX = 1, GZ = 2, GR = 3, GCANOPY = 4, GH = 5,
                         GFLOAT = 6, GVAR = 7, GROT = 8, GSPAN = 9, GIANT_N = 10;
        /* a basin's optional liquid cell */
        public const int SLIQ = 7, BASIN_N_LIQ = 8;
        /* flora item cells */
        public const int FKIND = 0, FX = 1, FZ = 2, FS = 3, FROT = 4, FVAR = 5, FLORA_N = 6;
        /* deck item cells */
        public const int DAX = 0, DAZ = 1, DBX = 2, DBZ = 3, DW = 4, DZA = 5, DZB = 6,
                         DSAG = 7, DFORM = 8, DECK_N = 9;
        /* mark item cells */
        public const int MKIND = 0, MX = 1, MZ = 2, MR = 3, MARK_N = 4;

        /// <summary>
        /// A null world takes z centre -22, the same value as TerrainEnv's default Cz. The span
        /// comes from ValeSpace.Span.
        /// </summary>
        public void BindWorld(ValeWorld W) {
            ReliefSpan = ValeSpace.Span(W);
            ReliefCz = W == null ? -22d : W.Cz;
        }
        /* One basin's liquid: 0 when the basin carries no liquid cell. */
        public static int BasinLiq(double[] b) { return b != null && b.Length > SLIQ ? (int)b[SLIQ] : 0; }

        /// <summary>
        /// Deck rows follow the DAX..DFORM cells (DECK_N = 9) and mark rows follow MKIND..MR
        /// (MARK_N = 4).
        /// </summary>
        public readonly List<double[]> Decks = new List<double[]>();
        public readonly List<double[]> Marks = new List<double[]>();
    }

    /// <summary>
    /// Liquid codes run from 0 to 4, and KEYS holds the names in the same order, so KEYS[code]
    /// names a code. A basin row with no liquid cell reads as 0, which is WATER.
    /// </summary>
    public static class GroundLiq {
        public const int WATER = 0;
        public const int LAVA = 1;
        public const int BRINE = 2;
        public const int HOT = 3;
        public const int SULFUR = 4;
        public const int COUNT = 5;
        public static readonly string[] KEYS = { "water", "lava", "brine", "hot", "sulfur" };
    }

    /// <summary>
    /// Fourteen flora codes. KEYS is indexed by code, and COUNT equals its length.
    /// </summary>
    public static class FloraKind {
        public const int TUFT = 0;
        public const int DRUSE = 1;
        public const int SHRUB = 2;
        public const int FERN = 3;
        public const int BLOOM = 4;
        public const int REEDS = 5;
        public const int SEAFAN = 6;
        public const int TUBEWORMS = 7;
        public const int BRAIN = 8;
        public const int SCREE = 9;
        public const int JELLY = 10;
        public const int CRYSTALS = 11;
        public const int SPIKE = 12;
        public const int VINE = 13;
        public const int COUNT = 14;
        public static readonly string[] KEYS = {
            "tuft", "druse", "shrub", "fern", "bloom", "reeds", "seafan",
            "tubeworms", "brain", "scree", "jelly", "crystals", "spike", "vine"
        };
    }

    /// <summary>
    /// Deck form codes 0 to 2, read from a deck row's DFORM cell. KEYS follows the same order.
    /// </summary>
    public static class DeckForm {
        public const int ARCH = 0;
        public const int VINE = 1;
        public const int LIGHT = 2;
        public const int COUNT = 3;
        public static readonly string[] KEYS = { "arch", "vine", "light" };
    }

    /// <summary>
    /// Mark kind codes 0 to 3, read from a mark row's MKIND cell. KEYS follows the same order.
    /// </summary>
    public static class GroundMark {
        public const int SITE = 0;
        public const int DEN = 1;
        public const int CAMP = 2;
        public const int CAVE = 3;
        public const int COUNT = 4;
        public static readonly string[] KEYS = { "site", "den", "camp", "cave" };
    }

    /// <summary>
    /// Sixteen surface codes, with KEYS in code order. Code 0 is THEME.
    /// </summary>
    public static class GroundSurface {
        public const int THEME = 0;
        public const int SAND = 1;
        public const int ASH = 2;
        public const int SALT = 3;
        public const int ICE = 4;
        public const int SNOW = 5;
        public const int GLASS = 6;
        public const int OBSIDIAN = 7;
        public const int BASALT = 8;
        public const int MOSS = 9;
        public const int CORALSAND = 10;
        public const int DATATILE = 11;
        public const int CRYSTAL = 12;
        public const int SCREE = 13;
        public const int SULFUR = 14;
        public const int PATH = 15;
        public const int COUNT = 16;
        public static readonly string[] KEYS = {
            "theme", "sand", "ash", "salt", "ice", "snow", "glass", "obsidian",
            "basalt", "moss", "coralsand", "datatile", "crystal", "scree", "sulfur", "path"
        };
    }
}
