/* A VALE LAYOUT -- what the player chose to make: the placed pieces,
   the vale's environment and its ground. */

using System.Collections.Generic;

namespace Buddies.Habitat.Kit {
    /// <summary>
    /// K is the kind key SceneCheck looks up in the kits, and it defaults to empty rather than
    /// null. Y and Hue are nullable, so "unset" differs from zero.
    /// </summary>
    public sealed class Placed {
        /// <summary>
        /// A K that matches no kit piece, not even as "&lt;K&gt;_glow", is reported as invisible.
        /// </summary>
        public string K = "";
        public double X, Z;
        public double? Y;
        public double S = 1, H = 1, W = 1, Ry, Bright = 1;
        public double Tx, Tz;
        public double? Hue;
        public double Sat;
        public string Note;
    }

    public sealed class NebEnv {
        public int Seed;
        public int Count = 7;
        public double Density = 0.2, Softness = 0.55;
        public double HueA = 286, HueB = 196, HueC = 320;
    }

    public sealed class StarsEnv {
        public int Count = 200;
        public double Brightness = 0.15, Size = 1.0, Twinkle;
    }

    public sealed class AtmosEnv {
        public double CodeRain;
        public double Stars = 1, Planets = 2;
    }

    public sealed class DeepFieldEnv {
        public double Density = 1, Clustering = 0.4, Brightness = 1, Size = 1;
        public int NebCount = 3;
        public double NebHueA = 210, NebHueB = 265, NebHueC = 190;
        public double NebBright = 1;
    }

    public sealed class SkyEnv {
        /// <summary>
        /// The colours are hex strings.
        /// </summary>
        public string Top = "#7fb0d4", Mid = "#a8cbe4", Horiz = "#d8ecf2";
        public double DomeBright = 1;
        public NebEnv Neb = new NebEnv();
        public StarsEnv Stars = new StarsEnv();
        public string Pattern = "gradient";
        public bool City = true;
        /// <summary>
        /// Atmos, unlike the other sky parts, starts null.
        /// </summary>
        public AtmosEnv Atmos;
        public DeepFieldEnv DeepField = new DeepFieldEnv();
    }

    /// <summary>
    /// The default 124 x 72 is the size SceneCheck reports when there is no terrain. Anything under
    /// 44 x 32 warns there.
    /// </summary>
    public sealed class TerrainEnv {
        public double W = 124, D = 72, Cz = -22;
        public string Shape = "rect";
        public double CornerR;
        public double Roughness = 1, Height = 1;
        public string Ground = "#8fbf8a";
        public string Material = "lambert";
        public string Edge = "slab";
    }

    public sealed class PadEnv {
        public string Color = "#1e2a33";
        public bool Cap = true;
    }

    public sealed class FieldEnv {
        public string Style = "energy", Color = "#a8ecff";
        public double Height = 22, Opacity = 0.05;
        public double CornerR, Pulse, Grid;
        public PadEnv Pad = new PadEnv();
    }

    public sealed class LightEnv {
        public string KeyColor = "#fff4e0", AmbColor = "#bfd0e0",
                      RimColor = "#bfe0ff";
        public double KeyI = 1.5, AmbI = 0.85, RimI;
    }

    public sealed class GrassEnv {
        public double Coverage;
        public double Density = 1;
        public double BladeH = 1;
        public double BladeW = 1;
        public double Variance = 1;
        public string Color = "#ffffff";
    }

    public sealed class CircuitEnv {
        public bool On;
        public double Density = 1;
        public string Color = "#53e6b8";
        public double Speed = 1;
        public string Style = "traces";
        /* floor paths as polylines [[x,z],..] */
        public List<List<double[]>> Paths = new List<List<double[]>>();
    }

    /// <summary>
    /// Off by default. With the default width 1.6, SceneCheck's strip test widens by 0.8 on each
    /// side, and a path needs at least two points to be sampled.
    /// </summary>
    public sealed class TextRiverEnv {
        public bool On;
        public string Color = "#7fe8ff";
        public double Speed = 1;
        public double Width = 1.6;
        /* the river's stream [[x,z],..] */
        public List<double[]> Path = new List<double[]>();
    }

    public sealed class WeatherEnv {
        public double Wind;
        public string Mode = "sim";
    }

    public sealed class CycleLook {
        public SkyEnv Sky;
        public LightEnv Light;
        public double? Glow;
    }

    /// <summary>
    /// Every sub-environment is created on construction, so a new ValeEnv has no null parts. Cycles
    /// maps a name to an optional look override.
    /// </summary>
    public sealed class ValeEnv {
        public double Glow = 0.35;
        public SkyEnv Sky = new SkyEnv();
        public TerrainEnv Terrain = new TerrainEnv();
        public FieldEnv Field = new FieldEnv();
        public LightEnv Light = new LightEnv();
        public GrassEnv Grass = new GrassEnv();
        public CircuitEnv Circuit = new CircuitEnv();
        public TextRiverEnv TextRiver = new TextRiverEnv();
        public WeatherEnv Weather = new WeatherEnv();
        public readonly Dictionary<string, CycleLook> Cycles =
            new Dictionary<string, CycleLook>();
        public double TodT = 1.0;
    }

    /// <summary>
    /// Defaults for the buddy's collision and movement tuning.
    /// </summary>
    public sealed class PhysTune {
        public double BuddyR = 1.0;
        public double SolidFactor = 0.66;
        public double SolidMinR = 0.42;
        public double ClimbFactor = 0.95;
        public double ClimbMaxTop = 3.2;
        public double SoftFactor = 1.1;
        public double SoftMinBendTop = 0.12;
        public double Cell = 6;
        public int DeflectPasses = 4;
        public double BrushTol = 0.12;
        public int BacktrackSteps = 4;
        public double BuddyH = 3;
        public double StepUp = 3.4;
        public double BendMax = 0.5;
        public double ClimbEase = 6;
        public double BendIn = 9;
        public double BendOut = 4;
        /* key class name -> override */
        public readonly Dictionary<string, string> ClassOverride =
            new Dictionary<string, string>();
    }

    /// <summary>
    /// Env and Ground start null. SceneCheck treats a null Env as the default terrain with no
    /// river, and skips the frontier account when Ground or its relief is null.
    /// </summary>
    public sealed class ValeLayout {
        public const int MaxBuddies = 8;

        public int V = 3;
        public string Origin = "";
        /// <summary>
        /// The default seed matches the seed of the "vale" authored layout.
        /// </summary>
        public string Seed = "vale-6";
        public string Tod = "day";
        public bool Buddy = true;
        public PhysTune Phys = new PhysTune();
        /// <summary>
        /// The list is readonly but its entries may be null. SceneCheck counts null entries toward
        /// the 4000 limit and skips them everywhere else.
        /// </summary>
        public readonly List<Placed> Placed = new List<Placed>();
        public string Name = "";
        public string Theme = "";
        public string Kit = "base";
        public readonly List<LayoutView> Bookmarks = new List<LayoutView>();
        public LayoutView Home;
        public LayoutMeta Meta;
        public readonly List<SlotHint> Slots = new List<SlotHint>();
        /// <summary>
        /// Meadows holds raw double rows, like the ground item lists.
        /// </summary>
        public readonly List<double[]> Meadows = new List<double[]>();
        public double Dens;
        public double[] FlatDisc;
        public double[] Heart, Pond;
        public ValeEnv Env;
        public ValeGround Ground;
        public int Buddies;
    }
}
