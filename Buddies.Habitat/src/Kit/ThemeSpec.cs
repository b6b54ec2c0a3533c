namespace Buddies.Habitat.Kit;

/// <summary>A per-axis value: none, a constant, a range, centre-linked, or JV-linked.</summary>
public struct Draw
{
    public byte Mode;    // 0 none, 1 const, 2 range, 3 centre-linked, 4 JV
    public double A, B;  // const and centre-linked use A; range uses A and B

    /// <summary>
    /// Mode holds one of these values; the factories below are the only places shown that set it.
    /// </summary>
    public const byte NONE = 0, CONST = 1, LIN = 2, CEN = 3, JV = 4;
    /// <summary>
    /// The default struct has Mode 0, which equals NONE, so a field never assigned reads as no
    /// draw.
    /// </summary>
    public static Draw None => default;
    public static Draw Const(double a) => new() { Mode = CONST, A = a };
    public static Draw Lin(double a, double b) => new() { Mode = LIN, A = a, B = b };
    public static Draw Cen(double amp) => new() { Mode = CEN, A = amp };
    /// <summary>
    /// JV reads neither A nor B; both stay 0.
    /// </summary>
    public static Draw Jv => new() { Mode = JV };
}

/// <summary>One kind of growable, in a category.</summary>
public sealed class FillKind
{
    public string K;
    public Draw S, H, W, Tx, Tz, Hue, Sat, Br;
    public double Upto = 2.0;
    public double FootR; // ground radius of the kind's footprint
    /// <summary>
    /// The copy is shallow: strings are shared, and Draw fields copy by value because Draw is a
    /// struct, so changing a clone's draws leaves the source untouched.
    /// </summary>
    public FillKind Clone() => (FillKind)MemberwiseClone();
}

/// <summary>One placement category of a theme and the kinds it grows.</summary>
public sealed class FillCat
{
    public string Name;
    public string Pos; // where it may stand
    public double Spread = 5.0;
    public double Coherence = 0.7;
    public string KTag;
    public string TS, TH, TW, TX, TZ, THue, TSat, TR, TV; // fields a centre-linked kind reads
    public int Base;
    public bool Bank;
    public int Centres;
    public bool Front;
    public bool Once;
    public FillKind[] Kinds;
}

/// <summary>Per-time-of-day look (palette + lighting).</summary>
public sealed class ThemeLook
{
    public string Top, Mid, Horiz;
    public int NebCount;
    public double NebDensity;
    public double Dome = 1.0;
    public double NebSoft = 0.55;
    public int StarCount;
    public double StarBright;
    public double StarSize = 1.0;
    public string Key, Amb, Rim;
    public double KeyI, AmbI, RimI, Glow;
}

/// <summary>One theme's whole look and growth spec, one object instead of parallel arrays.</summary>
public sealed class ThemeSpec
{
    public string Name;
    public int CountMin, CountMax;
    public int TargetMin, TargetMax;
    public double CoverDensMin, CoverDensMax;
    public string[] Signature;
    public double SignatureMin;
    public FillCat[] Cats;
    public FillCat[] Cover;
    /// <summary>
    /// Defaults to 1.0 so a spec that never sets it behaves as an unscaled value.
    /// </summary>
    public double D = 1.0;
    public string[] Shapes, Grounds;
    public string Pad;
    public string Pattern;
    public double NebHueA, NebHueB, NebHueC;
    public double AtmosPlanets = 2.0;
    public ThemeLook Night, Golden, Day;
    public double DfDensity = 1.0, DfClustering = 0.4, DfBrightness = 1.0, DfSize = 1.0;
    public int DfNebCount = 3;
    public double DfHueA = 210, DfHueB = 265, DfHueC = 190, DfBright = 1.0;
    public string FieldStyle;
    public string FieldColor;
    public double FieldHeight;
    public double FieldOpacity;
    public double FieldPulse, FieldGrid, FieldCornerR;
    public double GrassCoverage, GrassBladeH = 1.0, GrassBladeW = 1.0, GrassVariance = 1.0, GrassDens;
    public string GrassColor;
    public bool CircuitOn;
    public double CircuitDensity = 1.0, CircuitSpeed = 1.0;
    public string CircuitColor;
    public bool RiverOn;
    public double RiverW0 = 1.6, RiverSpeed = 1.0;
    public double RiverWR;
    public string RiverColor;
    public double AtmosCodeRain, AtmosStars = 1.0;
    public bool City;
    public double Wind;
    public LandSpec Land;

    public string Kit = "base";
    public string Label = "";

    /// <summary>The footprint radius of the first kind named <paramref name="kind"/>, looked up in
    /// the build categories, then the cover categories; 0 when no category grows it.</summary>
    public double FootR(string kind)
    {
        // Build categories are searched before cover categories, so a kind named in both takes its
        // radius from the build entry; within each array the first match wins.
        foreach (var cats in new[] { Cats, Cover })
        {
            // Either array may be null and is skipped; a null Kinds inside a present category is
            // not skipped and would throw.
            if (cats == null) continue;
            foreach (var cat in cats)
                foreach (var k in cat.Kinds)
                    if (k.K == kind) return k.FootR;
        }
        // Zero also comes back for a null or unmatched name, so callers cannot tell "no footprint"
        // from "not grown here".
        return 0;
    }
}
