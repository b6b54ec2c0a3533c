namespace Buddies.Evolution.Traits;

/// <summary>Named body-type offsets.</summary>
public sealed class Arch
{
    public string n;
    public double hf, girth, stature, leg, arm, eye;
    public double? spread, fur, mane;
    public double cheek, earSize, tempo;
    public int? ear, horn, eyeN, tail;

    public Arch(string n, double hf, double girth, double stature, double leg, double arm, double eye,
        double? spread, double? fur, double? mane, double cheek, double earSize, double tempo,
        int? ear, int? horn, int? eyeN, int? tail)
    {
        this.n = n; this.hf = hf; this.girth = girth; this.stature = stature; this.leg = leg;
        this.arm = arm; this.eye = eye; this.spread = spread; this.fur = fur; this.mane = mane;
        this.cheek = cheek; this.earSize = earSize; this.tempo = tempo;
        this.ear = ear; this.horn = horn; this.eyeN = eyeN; this.tail = tail;
    }
}

public static class Archetypes
{
    public static readonly string[] STYLES = { "fluffbeast", "holo-wire", "stitched", "plush", "wild" };
    /// <summary>
    /// Weights total 100, so each value reads as a percentage; plush, at 0, is effectively never
    /// drawn.
    /// </summary>
    public static readonly double[] STYLE_ODDS = { 45, 15, 15, 0, 25 };

    public static readonly Arch[] ARCH =
    {
        //   name           hf     girth stat  leg   arm   eye   spread fur   mane  cheek earSz tempo ear  horn eyeN tail
        new("tiny gremlin", 0.65, 0.8, 0.9, 0.5, 0.7, 1.35, 1.1,   0.0, 0.2,  0.8,  1.1,  1.6,  1, 0, null, 1),
        new("gentle giant", 0.55, 1.45, 1.15, 1.3, 1.1, 0.85, 0.9,  0.4, 0.0,  0.3,  0.75, 0.5,  0, 2, null, 0),
        new("sleepy blob",  0.6,  1.35, 0.85, 0.45, 1.25, 0.8, 0.95, 0.1, 0.0,  0.1,  0.7,  0.5,  4, 0, null, 0),
        new("hyper puff",   0.65, 1.2, 1.0,  0.9, 0.9,  1.1,  1.05, 1.0, 1.0,  0.5,  1.35, 1.6,  2, 3, null, 1),
        new("curious cyclops", 0.6, 1.0, 1.1, 0.8, 0.8, 1.35, null, 0.2, 0.0, 0.9,  1.2,  1.1,  2, 0, 0, 0),
        new("shy owl",      0.55, 0.8, 0.9, 0.6, 0.7, 1.2,  1.15, 0.8, 0.9,  0.0,  1.1,  0.7,  1, 0, 1, 0),
        new("proud dragon", 0.54, 1.1, 1.05, 1.0, 1.2,  1.0,  1.0,  0.0, 1.0,  0.4,  1.0,  1.0,  0, 1, null, 2),
        new("goofy bear",   0.65, 1.3, 1.0,  0.7, 0.9,  1.0,  1.0,  0.3, 0.0,  0.6,  0.9,  1.0,  0, 0, null, 1),
        new("three-eyed scuttler", 0.5, 1.45, 0.85, 0.45, 1.25, 1.1, 0.9, 0.0, 0.0, 0.1, 0.7, 1.4, 4, 0, 2, 0),
        new("tall moth",    0.7,  0.7, 1.15, 1.0, 1.0,  1.2,  1.1,  0.9, 1.0,  0.0,  1.35, 0.6,  1, 0, null, 0),
    };

    /// <summary>Weight of each entry in ARCH, out of ARCH_DENOM.</summary>
    public static readonly double[] ARCH_ODDS = { 16, 10, 12, 16, 12, 10, 8, 16, 6, 5 };
    /// <summary>
    /// The ARCH_ODDS weights sum to 111, so a roll in (111, 128], roughly 13% of seeds, passes
    /// every row and reaches the reserve draw.
    /// </summary>
    public const double ARCH_DENOM = 128.0;

    /// <summary>
    /// Builds a new array on every read, so callers may modify it without touching ARCH.
    /// </summary>
    public static string[] ARCHNAMES
    {
        get
        {
            var n = new string[ARCH.Length];
            for (var i = 0; i < n.Length; i++) n[i] = ARCH[i].n;
            return n;
        }
    }

    /// <summary>Weighted pick of an index into STYLES.</summary>
    public static int StyleOf(string seed) => Fnv.TW(seed, "styleRoll", STYLE_ODDS);

    /// <summary>
    /// Which shape this buddy is. One draw scaled to ARCH_DENOM walks the weights;
    /// a roll past the last row falls back to a separate weighted draw over the same table.
    /// </summary>
    public static int ArchOf(string seed)
    {
        var roll = Fnv.T01(seed, "archetype") * ARCH_DENOM;
        for (var i = 0; i < ARCH_ODDS.Length; i++)
        {
            roll -= ARCH_ODDS[i];
            if (roll <= 0) return i;
        }
        // A different key name gives an independent roll, weighted by ARCH_ODDS over their own
        // total of 111.
        return Fnv.TW(seed, "archetypeReserve", ARCH_ODDS);
    }

    /// <summary>
    /// Linear blend: k of 0 gives a, 1 gives b, and 0.5 the midpoint; k outside 0..1 extrapolates.
    /// </summary>
    public static double Mix(double a, double b, double k) => a + (b - a) * k;
}
