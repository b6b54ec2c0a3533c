namespace Buddies.Core.Traits;

/// <summary>
/// One archetype's body defaults. The nullable fields allow an entry to carry no value; curious
/// cyclops has no spread, and most entries have no eyeN.
/// </summary>
public sealed class Arch
{
   public string n;
   public double hf; public double girth; public double stature; public double leg; public double arm; public double eye;
   public double? spread; public double? fur; public double? mane; public double cheek; public double earSize; public double tempo;
   public int? ear; public int? horn; public int? eyeN; public int? tail;
   public Arch(string n, double hf, double girth, double stature, double leg, double arm, double eye,
      double? spread, double? fur, double? mane, double cheek, double earSize, double tempo,
      int? ear, int? horn, int? eyeN, int? tail)
   { this.n=n; this.hf=hf; this.girth=girth; this.stature=stature; this.leg=leg; this.arm=arm; this.eye=eye;
     this.spread=spread; this.fur=fur; this.mane=mane; this.cheek=cheek; this.earSize=earSize; this.tempo=tempo;
     this.ear=ear; this.horn=horn; this.eyeN=eyeN; this.tail=tail; }
}

public static class Archetypes
{
   /// <summary>
   /// This is the scale for the archetype draw. ARCH_ODDS sums to 111, so a draw of 111..128 goes
   /// to the reserve pick. For example, 0.9 * 128 = 115.2 is past the total.
   /// </summary>
   public const double ARCH_DENOM = 128.0;

   /// <summary>
   /// STYLE_ODDS is matched to this array by index, so reordering either array changes every seed's
   /// style.
   /// </summary>
   public static readonly string[] STYLES = { "fluffbeast", "holo-wire", "stitched", "plush", "wild" };
   /// <summary>Style weights in STYLES order; plush carries weight 0 and is never drawn.</summary>
   public static readonly double[] STYLE_ODDS = { 45, 15, 15, 0, 25 };

   /// <summary>name, hf, girth, stature, leg, arm, eye, spread, fur, mane, cheek, earSize, tempo,
   /// ear, horn, eyeN, tail.</summary>
   public static readonly Arch[] ARCH = {
      new Arch("tiny gremlin",       0.65,0.80,0.90,0.50,0.70,1.35, 1.10,0,0.20, 0.8,1.1,1.6, 1,0,null,1),
      new Arch("gentle giant",       0.55,1.45,1.15,1.30,1.10,0.85, 0.90,0.4,0,  0.3,0.75,0.5, 0,2,null,0),
      new Arch("sleepy blob",        0.60,1.35,0.85,0.45,1.25,0.80, 0.95,0.1,0,  0.1,0.7,0.5, 4,0,null,0),
      new Arch("hyper puff",         0.65,1.20,1.00,0.90,0.90,1.10, 1.05,1.0,1,  0.5,1.35,1.6, 2,3,null,1),
      new Arch("curious cyclops",    0.60,1.00,1.10,0.80,0.80,1.35, null,0.2,0,  0.9,1.2,1.1, 2,0,0,   0),
      new Arch("shy owl",            0.55,0.80,0.90,0.60,0.70,1.20, 1.15,0.8,0.9,0,  1.1,0.7, 1,0,1,   0),
      new Arch("proud dragon",       0.54,1.10,1.05,1.00,1.20,1.00, 1.00,0,  1,  0.4,1.0,1.0, 0,1,null,2),
      new Arch("goofy bear",         0.65,1.30,1.00,0.70,0.90,1.00, 1.00,0.3,0,  0.6,0.9,1.0, 0,0,null,1),
      new Arch("three-eyed scuttler",0.50,1.45,0.85,0.45,1.25,1.10, 0.90,0,  0,  0.1,0.7,1.4, 4,0,2,   0),
      new Arch("tall moth",          0.70,0.70,1.15,1.00,1.00,1.20, 1.10,0.9,1,  0,  1.35,0.6, 1,0,null,0)
   };

   /// <summary>Archetype weights out of ARCH_DENOM; draws past their total fall to a reserve pick.</summary>
   public static readonly double[] ARCH_ODDS = { 16, 10, 12, 16, 12, 10, 8, 16, 6, 5 };
   /// <summary>
   /// Builds a fresh array on each read, so a caller may modify the result without touching ARCH.
   /// </summary>
   public static string[] ARCHNAMES
   {
      get
      {
         var a = new string[ARCH.Length];
         for (int i = 0; i < a.Length; i++) a[i] = ARCH[i].n;
         return a;
      }
   }

   /// <summary>Weighted style pick from the styleRoll draw.</summary>
   public static int StyleOf(string seed) => Fnv.TW(seed, "styleRoll", STYLE_ODDS);

   /// <summary>Walks ARCH_ODDS over a draw scaled to ARCH_DENOM; a draw beyond the total uses a weighted reserve pick.</summary>
   public static int ArchOf(string seed)
   {
      // The draw is scaled to 128, not to the 111 total. Changing ARCH_ODDS therefore also changes
      // how often seeds reach the reserve pick.
      double v = Fnv.T01(seed, "archetype") * ARCH_DENOM;
      for (int i = 0; i < ARCH_ODDS.Length; i++)
      {
         v -= ARCH_ODDS[i];
         // Uses <= so that a draw landing exactly on a boundary goes to the earlier entry.
         if (v <= 0) return i;
      }
      // The reserve pick uses its own hash name, so it is independent of the first draw but still
      // repeatable for the seed.
      return Fnv.TW(seed, "archetypeReserve", ARCH_ODDS);
   }

   /// <summary>Linear mix; k outside 0..1 extrapolates.</summary>
   public static double Mix(double a, double b, double k) => a + (b - a) * k;
}
